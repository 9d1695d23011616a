/*
 * Builds firmware packages with FirmwareCreator from HEX and plain files written into a per-test
 * temporary folder, then reads them back. Record, Hex and IdHex make Intel HEX files, and IdHex
 * adds an identity record holding type, subtype and revision. CreateV2 builds a two-product
 * package that several tests reuse. Checks cover the ZIP entries, the info and site XML files,
 * reading products back, update checks against a fake IDownloader, and identity parsing for each
 * record layout. The last test puts a fake svn on PATH to control where product dates come from,
 * and restores PATH afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Core.DeviceTypes;
using FwUtils;
using FwUtils.Compression;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    /// <summary>
    /// Firmware packages through FirmwareCreator. One class, so the test that puts a fake svn on
    /// PATH never overlaps the others.
    /// </summary>
    public class FwUtilsTests : IDisposable
    {
        /// <summary>
        /// The product name given to a type and subtype missing from the device catalogue, both in
        /// info XML and as a site key.
        /// </summary>
        private const string Unknown = "Неизвестное устройство";

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, deleted
        /// again in Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "FwUtilsTests-" + Guid.NewGuid().ToString("N"));

        public FwUtilsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// One Intel HEX record ':' SS AAAA TT DD.. CC.
        /// </summary>
        private static string Record(int type, int address, params byte[] data)
        {
            // Length, address high byte, address low byte and type, then the data, then a checksum
            // byte that brings the sum of all bytes to zero modulo 256. For Record(0, 0x100, 1, 2,
            // 3, 4) the bytes sum to 15, so the checksum is 0xF1.
            var bytes = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
            bytes.AddRange(data);
            bytes.Add((byte)-bytes.Sum(b => b));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        private string Hex(string name, params string[] records)
        {
            var path = Path.Combine(dir, name);
            // Every file starts with a four-byte data record at 0x100 and ends with the standard
            // end-of-file record, with the given records between them.
            File.WriteAllLines(path, new[] { Record(0, 0x100, 1, 2, 3, 4) }.Concat(records).Concat(new[] { ":00000001FF" }));
            return path;
        }

        /// <summary>
        /// A HEX with the 0x80 identity record: type in bits 0-4, subtype in bits 5-7.
        /// </summary>
        private string IdHex(string name, int type, int subType, int revision)
        {
            // Shifting binds tighter than OR, so this is type | (subType << 5): type 28 with
            // subtype 2 gives 28 + 64 = 0x5C.
            return Hex(name, Record(0x80, 0, (byte)(type | subType << 5), (byte)revision));
        }

        private string Plain(string name)
        {
            var path = Path.Combine(dir, name);
            // The content is the file name itself, not HEX, which does not matter for NXE, ripe,
            // fragment or util files.
            File.WriteAllText(path, name);
            return path;
        }

        private static XmlDocument Xml(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        /// <summary>
        /// Панель-2-ПРО with two HEX files (the second declares a frequency fragment) and РР-И ПРО
        /// with one and a data HEX without an identity record, plus an NXE, a ripe file per chip, a
        /// frequency fragment and a util file.
        /// </summary>
        private string CreateV2(string name = "fw", int revision = 3)
        {
            // The radio HEX declares a fragment length of 0x0A, which later shows up in the v3
            // info. The second HEX of the second product has no identity record.
            var panel = new FwDeviceInfo(28, 2, "", new Dictionary<int, HexFileInfo>
            {
                { 1, new HexFileInfo { path = IdHex("p2_main.hex", 28, 2, revision), chip = "STM32" } },
                { 2, new HexFileInfo { path = IdHex("p2_radio.hex", 28, 2, revision), chip = "CC1101", customCodeFreqFragmentLen = 0x0A } },
            });
            var rri = new FwDeviceInfo(22, 5, "A", new Dictionary<int, HexFileInfo>
            {
                { 1, new HexFileInfo { path = IdHex("rri.hex", 22, 5, revision), chip = "STM32" } },
                { 2, new HexFileInfo { path = Hex("rri_data.hex"), chip = "STM32" } },
            });
            var mlp = Path.Combine(dir, name + ".mlp");
            // Only STM32 is used by the products, but a ripe file for a second chip is passed too.
            // The NXE is given transmitter version 5.
            FirmwareCreator.CreateV2(new[] { panel, rri },
                new[] { new NxeFileInfo { path = Plain("RROP.NXE"), ver = 5 } },
                new[] { new RipeFileInfo { path = Plain("ripe_stm.hex"), chip = "STM32" }, new RipeFileInfo { path = Plain("ripe_other.hex"), chip = "AVR" } },
                new[] { new CustomFreqFragmentFileInfo(Plain("freq_0001.bin"), "0001") },
                new[] { new UtilsFileInfo { path = Plain("util.hex") } },
                mlp, "http://localhost/fw", name, name + "_site.xml", "");
            return mlp;
        }

        private static void AssertSiteXmlDescribes(string siteXml, string mlp)
        {
            var info = Xml(siteXml).SelectSingleNode("/Info");
            // Size is the byte count of the package and MD5 its hash in BitConverter's hyphenated
            // upper-case form.
            var bytes = File.ReadAllBytes(mlp);
            Assert.Equal(bytes.Length.ToString(), info.Attributes["Size"].Value);
            using (var md5 = MD5.Create())
            {
                Assert.Equal(BitConverter.ToString(md5.ComputeHash(bytes)), info.Attributes["MD5"].Value);
            }
            Assert.Equal(Path.GetFileName(mlp), info.Attributes["FileName"].Value);
        }

        private static List<string> Entries(string mlp)
        {
            // Load returns the archive and its underlying stream. The archive is closed before the
            // stream is disposed.
            Assert.True(FirmwareCreator.Load(mlp, out var zip, out var stream));
            using (stream)
            {
                var names = zip.ReadCentralDir().Select(entry => entry.FilenameInZip).ToList();
                zip.Close();
                return names;
            }
        }

        [Fact]
        public void CreateWritesTheV1PackageInfoAndSiteXml()
        {
            var hexes = new[]
            {
                IdHex("panel2.hex", 28, 2, 7),
                IdHex("bsms-rt.hex", 25, 5, 4),
                IdHex("odd.hex", 0x1F, 7, 1),
                Hex("data.hex"),
            };
            var mlp = Path.Combine(dir, "v1.mlp");

            // Passing a stylesheet makes the site XML carry an xml-stylesheet instruction.
            Assert.True(FirmwareCreator.Create(hexes, mlp, "http://localhost/fw", "v1", "v1_site.xml", "http://localhost/fw.xsl"));

            var products = Xml(Path.Combine(dir, "v1_info.xml")).SelectNodes("//Product").Cast<XmlNode>()
                .Select(p => p.Attributes["Name"].Value + "/" + p.Attributes["Revision"].Value).ToList();
            // Four files but three products: the panel, the second product and an unknown type
            // under the fallback name. The HEX without an identity record adds none.
            Assert.Equal(new[] { "Панель-2-ПРО/7", "БСМС-RT/4", Unknown + "/1" }, products);
            AssertSiteXmlDescribes(Path.Combine(dir, "v1_site.xml"), mlp);
            Assert.Contains("xml-stylesheet", File.ReadAllText(Path.Combine(dir, "v1_site.xml")));
            // Entries keep the input order, followed by the info XML.
            Assert.Equal(new[] { "panel2.hex", "bsms-rt.hex", "odd.hex", "data.hex", "v1_info.xml" }, Entries(mlp));
            // A v1 package has no v3 info: nothing to read products from.
            Assert.Null(FirmwareCreator.GetFwDeviceInfos(mlp, 255, 255, 5, out _));
        }

        [Fact]
        public void CreateV2WritesThePackageBothInfoFilesAndTwoSiteXmls()
        {
            var mlp = CreateV2();

            // HEX files come product by product, then the NXE, both ripe files, the fragment and
            // the util file, then the two info XMLs.
            Assert.Equal(new[] { "p2_main.hex", "p2_radio.hex", "rri.hex", "rri_data.hex", "RROP.NXE", "ripe_stm.hex", "ripe_other.hex", "freq_0001.bin", "util.hex", "fw_info.xml", "fw_info_v3.xml" }, Entries(mlp));
            var v3 = Xml(Path.Combine(dir, "fw_info_v3.xml"));
            // An empty description writes no Desc attribute, so the null-conditional yields an
            // empty string.
            Assert.Equal(new[] { "Панель-2-ПРО/28/2/", "РР-И ПРО/22/5/A" }, v3.SelectNodes("//Product").Cast<XmlNode>()
                .Select(p => $"{p.Attributes["Name"].Value}/{p.Attributes["Type"].Value}/{p.Attributes["Subtype"].Value}/{p.Attributes["Desc"]?.Value}"));
            Assert.Equal("0A", v3.SelectSingleNode("//Hex[@Path='p2_radio.hex']/@CustomCodeFreqFragmentLen").Value);
            // The older info lists one product per HEX carrying an identity record: three of the
            // four.
            Assert.Equal(3, Xml(Path.Combine(dir, "fw_info.xml")).SelectNodes("//Product").Count);
            AssertSiteXmlDescribes(Path.Combine(dir, "fw_site.xml"), mlp);
            AssertSiteXmlDescribes(Path.Combine(dir, "fw_site_v3.xml"), mlp);
            // The v3 site XML lists the products with their HEX revisions but no file names.
            var site = Xml(Path.Combine(dir, "fw_site_v3.xml"));
            // The revision passed to CreateV2 is written into each of the three identified HEX
            // entries.
            Assert.Equal(3, site.SelectNodes("/Info/SubProducts/Product/Hex[@Revision='3']").Count);
            Assert.Empty(site.SelectNodes("//Hex[@Path]").Cast<XmlNode>());
        }

        [Fact]
        public void CreateV2RefusesASecondProductUnderTheSameName()
        {
            var first = new FwDeviceInfo(28, 2, "", new Dictionary<int, HexFileInfo> { { 1, new HexFileInfo { path = IdHex("a.hex", 28, 2, 1) } } });
            // GetKeyFor treats a blank description as none, so both products map to one key and
            // CreateV2 throws.
            var second = new FwDeviceInfo(28, 2, " ", new Dictionary<int, HexFileInfo> { { 1, new HexFileInfo { path = IdHex("b.hex", 28, 2, 2) } } });
            try
            {
                Assert.Throws<ArgumentException>(() => FirmwareCreator.CreateV2(new[] { first, second }, new NxeFileInfo[0], new RipeFileInfo[0],
                    new CustomFreqFragmentFileInfo[0], new UtilsFileInfo[0], Path.Combine(dir, "dup.mlp"), "", "dup", "dup.xml", ""));
                // The refusal also sets the process exit code, and leaves no package file behind.
                Assert.Equal(11, Environment.ExitCode);
                Assert.False(File.Exists(Path.Combine(dir, "dup.mlp")));
            }
            finally
            {
                // ExitCode is process-wide, so it is reset whatever the assertions do.
                Environment.ExitCode = 0;
            }
        }

        [Fact]
        public void GetFwDeviceInfosReadsTheProductsBack()
        {
            var mlp = CreateV2();

            // 255 for type and subtype reads every product; the last argument picks the
            // transmitter whose NXE is included.
            var all = FirmwareCreator.GetFwDeviceInfos(mlp, 255, 255, 5, out var stream).ToList();

            Assert.NotNull(stream);
            Assert.Equal(2, all.Count);
            var panel = all[0];
            Assert.Equal(new[] { 28, 2 }, new[] { panel.Type, panel.SubType });
            // The LocKey stays a key.
            Assert.Equal("@+Device.28.2", panel.DevName);
            // Each HEX keeps its key, file name, chip and the revision read from its identity
            // record.
            Assert.Equal(new[] { "1:p2_main.hex:STM32:3", "2:p2_radio.hex:CC1101:3" }, panel.HexFiles.Select(h => $"{h.Key}:{h.Value.path}:{h.Value.chip}:{h.Value.revision}"));
            Assert.Equal("RROP.NXE", panel.NxeFile);
            // One ripe file for each chip the product's HEX files name.
            Assert.Equal(new[] { "STM32:ripe_stm.hex" }, panel.RipeFiles.Select(r => r.Key + ":" + r.Value));
            Assert.Equal(new[] { "0001:freq_0001.bin" }, panel.CustomFreqFragmentFileInfos.Select(f => f.customcode + ":" + f.path));
            var rri = all[1];
            Assert.Equal("A", rri.CustomDescription);
            Assert.Empty(rri.CustomFreqFragmentFileInfos);

            // Type 22, subtype 5 matches only the second product. Transmitter 1 maps to a NXE name
            // the package lacks, while 5 maps to the one it has.
            var filtered = FirmwareCreator.GetFwDeviceInfos(mlp, 22, 5, 1, out _).Single();
            Assert.Equal("A", filtered.CustomDescription);
            // No NXE of that transmitter type in the package.
            Assert.Equal("", filtered.NxeFile);
            // No match gives an empty sequence, unlike the null of an unreadable package.
            Assert.Empty(FirmwareCreator.GetFwDeviceInfos(mlp, 22, 6, 5, out _));
        }

        [Fact]
        public void AMissingOrUndecryptablePackageGivesNull()
        {
            var garbage = Path.Combine(dir, "garbage.mlp");
            File.WriteAllText(garbage, "not a firmware package");

            // A missing file gives null and a null stream. Text that is not a package also fails,
            // and Load leaves the archive null.
            Assert.Null(FirmwareCreator.GetFwDeviceInfos(Path.Combine(dir, "none.mlp"), 255, 255, 5, out var stream));
            Assert.Null(stream);
            Assert.Null(FirmwareCreator.GetFwDeviceInfos(garbage, 255, 255, 5, out _));
            Assert.False(FirmwareCreator.Load(garbage, out var zip, out _));
            Assert.Null(zip);
        }

        /// <summary>
        /// A fake site. Available drives GetInfo and DownloadError, Downloaded records a
        /// DownloadFile call, and Date and SubProducts stand for the site's package.
        /// </summary>
        private class SiteDownloader : IDownloader
        {
            public bool Available = true;
            public bool Downloaded;

            public bool GetInfo()
            {
                return Available;
            }

            public string DownloadError => Available ? "" : "site unreachable";

            public DateTime Date { get; set; }

            public IDictionary<string, SubProductsDescription> SubProducts { get; } = new Dictionary<string, SubProductsDescription>();

            public bool DownloadFile()
            {
                Downloaded = true;
                return true;
            }

            public void Add(string name, string desc, DateTime date)
            {
                // Keyed with GetKeyFor, so a product with a description is found under the same
                // key the creator uses.
                SubProducts[FirmwareCreator.GetKeyFor(name, desc)] = new SubProductsDescription(name, date, 0, 0, "", new HexDescription[0]);
            }
        }

        private ZipStorer LoadZip(string mlp)
        {
            Assert.True(FirmwareCreator.Load(mlp, out var zip, out _));
            return zip;
        }

        [Fact]
        public void CheckUpdateListsTheNewerProducts()
        {
            var zip = LoadZip(CreateV2());
            var later = DateTime.Now.AddDays(3);
            IDownloader downloader = new SiteDownloader { Date = later };
            var site = (SiteDownloader)downloader;
            // Only the product that is in the local package and newer on the site is listed. The
            // second product is older on the site, and the third is absent locally.
            site.Add("Панель-2-ПРО", "", later);
            site.Add("РР-И ПРО", "A", DateTime.Now.AddDays(-3));
            site.Add("Панель-1-ПРО", "", later);

            Assert.True(FirmwareCreator.CheckUpdate(zip, ref downloader, out var description));

            // One line for the title key, then one per newer product with its site date in short
            // form.
            Assert.Equal(new[] { "@+UpDateTitle", $" - Панель-2-ПРО ({later.ToShortDateString()})" },
                description.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            // DownloadUpdate hands over to the downloader's DownloadFile.
            Assert.True(FirmwareCreator.DownloadUpdate(downloader));
            Assert.True(site.Downloaded);
        }

        [Fact]
        public void CheckUpdateWithoutANewerSiteOrLocalPackageAsksTheSource()
        {
            var zip = LoadZip(CreateV2());
            IDownloader downloader = new SiteDownloader { Date = DateTime.Now.AddDays(-1) };
            ((SiteDownloader)downloader).Add("Панель-2-ПРО", "", DateTime.Now.AddDays(3));
            // The site's package is not newer than the local one.
            Assert.False(FirmwareCreator.CheckUpdate(zip, ref downloader, out var description));
            Assert.Equal("", description);

            // No local package: the source's own answer.
            Assert.True(FirmwareCreator.CheckUpdate(null, ref downloader, out description));
            ((SiteDownloader)downloader).Available = false;
            Assert.False(FirmwareCreator.CheckUpdate(null, ref downloader, out description));
            Assert.Equal("site unreachable", description);
        }

        [Fact]
        public void CheckUpdateSkipsUnknownDevices()
        {
            // A type that is not in the catalogue, packaged on its own.
            var odd = new FwDeviceInfo(0x1F, 7, "", new Dictionary<int, HexFileInfo> { { 1, new HexFileInfo { path = IdHex("odd.hex", 0x1F, 7, 1) } } });
            var mlp = Path.Combine(dir, "odd.mlp");
            FirmwareCreator.CreateV2(new[] { odd }, new NxeFileInfo[0], new RipeFileInfo[0], new CustomFreqFragmentFileInfo[0], new UtilsFileInfo[0], mlp, "", "odd", "odd.xml", "");
            var later = DateTime.Now.AddDays(3);
            IDownloader downloader = new SiteDownloader { Date = later };
            ((SiteDownloader)downloader).Add(Unknown, "", later);

            // The result is still true, but the unknown product is not listed, so only the title
            // remains.
            Assert.True(FirmwareCreator.CheckUpdate(LoadZip(mlp), ref downloader, out var description));

            Assert.Equal("@+UpDateTitle", description.Trim());
        }

        [Theory]
        [InlineData("0x80", "x.hex", 22, 5, 9)]
        [InlineData("0x81", "x.hex", 28, 2, 300)]
        [InlineData("0x81 BOV", "x.hex", 5, 0x21, 300)]
        [InlineData("0x81 VBD", "x.hex", 22, 4, 300)]
        [InlineData("window", "x.hex", 28, 2, 9)]
        [InlineData("window low", "br_lon.hex", 1, 0, 9)]
        [InlineData("window short", "x.hex", 255, 255, -1)]
        [InlineData("none", "x.hex", 255, 255, -1)]
        [InlineData("0x80", "RROP.NXE", -1, -1, -1)]
        [InlineData("0x80", "ripe_10a_000040.hex", -1, -1, -1)]
        public void GetTypeAndRevisionReadsTheIdentity(string layout, string name, int type, int subType, int revision)
        {
            string record;
            switch (layout)
            {
                // 0xB6 is 22 | 5 << 5, so type 22, subtype 5 and revision 9. In the 0x81 case 0x5C
                // gives 28 and 2, and the bytes 0x01 0x2C read high byte first give 300.
                case "0x80": record = Record(0x80, 0, 0xB6, 9); break;
                case "0x81": record = Record(0x81, 0, 0x00, 0x5C, 0x01, 0x2C); break;
                case "0x81 BOV": record = Record(0x81, 0, 0x01, 0x21, 0x01, 0x2C); break;
                case "0x81 VBD": record = Record(0x81, 0, 0x01, 0xB6, 0x01, 0x2C); break;
                // The old layout: a data record covering 0x804..0x806 (0x404..0x406 for BR).
                case "window": record = Record(0, 0x800, 0, 0, 0, 0, 0x5C, 0, 9, 0); break;
                // The same window at 0x400, read here because of the file name; x.hex would be
                // read at 0x800.
                case "window low": record = Record(0, 0x400, 0, 0, 0, 0, 0x01, 0, 9, 0); break;
                // Ends just before the revision byte at 0x806.
                case "window short": record = Record(0, 0x800, 0, 0, 0, 0, 0x5C, 0); break;
                // Nothing at an identity address, so type and subtype stay 255 and revision -1.
                default: record = Record(0, 0x900, 1); break;
            }
            var path = Hex(name, record);

            var found = FirmwareCreator.GetTypeAndRevision(path, new MemoryStream(File.ReadAllBytes(path)), out var t, out var s, out var r);

            // A revision is expected exactly when the call should succeed. The NXE and ripe names
            // give -1 for all three whatever the content.
            Assert.Equal(revision != -1, found);
            Assert.Equal(new[] { type, subType, revision }, new[] { t, s, r });
        }

        [Fact]
        public void GetTypeAndRevisionRejectsANonHexLine()
        {
            // The second line is not a HEX record, which throws instead of returning false.
            var stream = new MemoryStream(Encoding.ASCII.GetBytes(Record(0, 0, 1) + "\nnot hex\n"));
            Assert.Throws<ApplicationException>(() => FirmwareCreator.GetTypeAndRevision("x.hex", stream, out _, out _, out _));
        }

        [Fact]
        public void CheckAndAddFileAddsARowForAMatchingImage()
        {
            // An image with one identity record and revision 6.
            Stream Image(int type, int subType) => new MemoryStream(Encoding.ASCII.GetBytes(Record(0x80, 0, (byte)(type | subType << 5), 6) + "\n"));
            var list = new List<object[]>();

            // A matching image adds a row with the file name, revision and description name. A
            // different subtype, as for b, adds nothing.
            FirmwareCreator.CheckAndAddFile("a", Image(28, 2), new DeviceDescription(28, 2, "P2", ""), ref list);
            FirmwareCreator.CheckAndAddFile("b", Image(28, 1), new DeviceDescription(28, 2, "P2", ""), ref list);
            // Any device: the name comes from the catalogue.
            FirmwareCreator.CheckAndAddFile("c", Image(22, 5), new DeviceDescription(255, 255, "any", ""), ref list);
            // A BR-KSH description also takes a BR image.
            FirmwareCreator.CheckAndAddFile("d", Image(1, 0), new DeviceDescription(1, 2, "KSH", ""), ref list);
            // The second BR-KSH case, with image type 2, is refused. A null description still adds
            // a row of just the name and 0, while a text file adds none.
            FirmwareCreator.CheckAndAddFile("e", Image(2, 0), new DeviceDescription(1, 2, "KSH", ""), ref list);
            FirmwareCreator.CheckAndAddFile("f", Image(2, 0), null, ref list);
            FirmwareCreator.CheckAndAddFile("g", new MemoryStream(Encoding.ASCII.GetBytes("text\n")), null, ref list);
            // A data record ending just before the revision byte at 0x806 is no identity.
            var shortWindow = Record(0, 0x800, 0, 0, 0, 0, 0x5C, 0) + "\n";
            // The identity comes from the 0x80 record that follows the short data record.
            FirmwareCreator.CheckAndAddFile("h", new MemoryStream(Encoding.ASCII.GetBytes(shortWindow + Record(0x80, 0, 28 | 2 << 5, 6) + "\n")), new DeviceDescription(28, 2, "P2", ""), ref list);

            Assert.Equal(new[] { "a 6 P2", "c 6 РР-И ПРО", "d 6 KSH", "f 0", "h 6 P2" }, list.Select(row => string.Join(" ", row)));
        }

        [Fact]
        public void GetNxePathAndGetKeyFor()
        {
            // Transmitter 2 has no NXE name, so the result is empty.
            Assert.Equal(new[] { "RROP.NXE", "RROP_SE.NXE", "RROP5000.NXE", "" }, new byte[] { 5, 1, 10, 2 }.Select(FirmwareCreator.GetNxePath));
            Assert.Equal("Name", FirmwareCreator.GetKeyFor("Name", " "));
            Assert.Equal("Name(d)", FirmwareCreator.GetKeyFor("Name", "d"));
        }

        [Fact]
        public void AProgramStillRunningAfterTheWaitGivesNull()
        {
            var watch = Stopwatch.StartNew();
            // Returns null when the program is still running after the wait; the time bound
            // brackets that wait, which ends before the 35 s sleep does.
            Assert.Null(ExternalProgramStart.StartOneString("sleep", "35"));
            Assert.InRange(watch.Elapsed.TotalSeconds, 29, 34);
        }

        [Fact]
        public void ProductDatesComeFromSvnThenTheCallerThenTheFile()
        {
            var fileDate = new DateTime(2019, 1, 2);
            var byFile = IdHex("panel2.hex", 28, 2, 1);
            File.SetLastWriteTime(byFile, fileDate);
            var byCaller = new HexFileInfo { path = IdHex("rri.hex", 22, 5, 1), date = "caller date" };
            // Rebuilds the same package on each call and returns the Date attribute of each
            // product in order.
            string Dates()
            {
                var mlp = Path.Combine(dir, "dates.mlp");
                FirmwareCreator.Create(new[] { new HexFileInfo { path = byFile }, byCaller }, mlp, "", "dates", "dates.xml", "");
                return string.Join(",", Xml(Path.Combine(dir, "dates_info.xml")).SelectNodes("//Product/@Date").Cast<XmlNode>().Select(a => a.Value));
            }

            // No svn on this machine: the caller's date, else the file's.
            Assert.Equal(fileDate.ToShortDateString() + ",caller date", Dates());

            // An svn that answers for every file.
            var bin = Path.Combine(dir, "bin");
            Directory.CreateDirectory(bin);
            var svn = Path.Combine(bin, "svn.exe");
            // A shell script named svn.exe that prints one fixed Last Changed Date for any file;
            // chmod makes it executable.
            File.WriteAllText(svn, "#!/bin/sh\necho \"Last Changed Date: 2021-03-04 05:06:07 +0300 (Thu, 04 Mar 2021)\"\n");
            Process.Start("chmod", "+x " + svn).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // Prepended to PATH so this svn is found first. The svn date then overrides both
                // the caller's date and the file time, and PATH is restored because the
                // environment is shared by the process.
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
                var svnDate = new DateTime(2021, 3, 4).ToShortDateString();
                Assert.Equal(svnDate + "," + svnDate, Dates());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
