/*
 * Implements IDownloader over files on disk. GetInfo parses the root Date attribute and each
 * SubProducts/Product element, with its Hex children, into SubProducts. DownloadFile copies the
 * package named by the root's FileName attribute from the XML's folder and checks it against the
 * root's Size and MD5 attributes. DownloadError holds the message of the most recent failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using FwUtils;

namespace Examples
{
    /// <summary>
    /// The caller's update source for FirmwareCreator.CheckUpdate: a site XML on disk (the
    /// "_v3" one CreateV2 writes) with the .mlp it names beside it.
    /// </summary>
    public class SiteXmlDownloader : IDownloader
    {
        private readonly string siteXml;
        private readonly string downloadTo;
        /// <summary>
        /// The root element of the loaded XML. It is null until GetInfo loads a document, and
        /// DownloadFile uses that to decide whether to parse first.
        /// </summary>
        private XmlElement info;

        public SiteXmlDownloader(string siteXml, string downloadTo)
        {
            this.siteXml = siteXml;
            this.downloadTo = downloadTo;
        }

        public string DownloadError { get; private set; } = "";

        public DateTime Date { get; private set; }

        public IDictionary<string, SubProductsDescription> SubProducts { get; } = new Dictionary<string, SubProductsDescription>();

        public bool GetInfo()
        {
            try
            {
                var document = new XmlDocument();
                document.Load(siteXml);
                info = document.DocumentElement;
                Date = DateTime.Parse(info.GetAttribute("Date"));
                // Clearing first makes a repeated GetInfo call replace the products rather than
                // merge them with stale ones.
                SubProducts.Clear();
                foreach (XmlElement product in info.SelectNodes("SubProducts/Product"))
                {
                    // Each Hex element becomes a HexDescription built from its Revision, Date and
                    // Order attributes, with the last two constructor values left null. A missing
                    // attribute reads as an empty string, which makes the parse throw
                    // FormatException; that is caught below as a failed read.
                    var hexes = product.SelectNodes("Hex").Cast<XmlElement>().Select(hex => new HexDescription(
                        int.Parse(hex.GetAttribute("Revision")), DateTime.Parse(hex.GetAttribute("Date")), int.Parse(hex.GetAttribute("Order")), null, null)).ToArray();
                    // Products that map to the same GetKeyFor key overwrite one another, so the
                    // last one wins.
                    var name = product.GetAttribute("Name");
                    // The site XML carries no type and subtype of the product.
                    SubProducts[FirmwareCreator.GetKeyFor(name, product.GetAttribute("Desc"))] = new SubProductsDescription(
                        name, DateTime.Parse(product.GetAttribute("Date")), 0, 0, product.GetAttribute("LocKey"), hexes);
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is FormatException)
            {
                // Only I/O, XML and format errors turn into a false result with DownloadError set;
                // any other exception propagates.
                DownloadError = $"{siteXml}: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Copies the package the site XML names to downloadTo and checks its size and MD5.
        /// </summary>
        public bool DownloadFile()
        {
            if (info == null && !GetInfo())
            {
                return false;
            }

            File.Copy(Path.Combine(Path.GetDirectoryName(siteXml), info.GetAttribute("FileName")), downloadTo, true);
            var bytes = File.ReadAllBytes(downloadTo);
            using (var md5 = MD5.Create())
            {
                // BitConverter.ToString yields uppercase hex pairs joined by hyphens, so the MD5
                // attribute must use that exact form. Size is compared as the decimal string of
                // the byte count.
                if (bytes.Length.ToString() == info.GetAttribute("Size") && BitConverter.ToString(md5.ComputeHash(bytes)) == info.GetAttribute("MD5"))
                {
                    return true;
                }
            }

            DownloadError = $"{downloadTo}: size or MD5 differs from the site XML";
            return false;
        }
    }
}
