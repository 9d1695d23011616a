using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Core.DeviceTypes;
using FwUtils;

namespace Examples
{
    /// <summary>
    /// firmware [folder]: takes the *.hex and *.nxe files of the folder (or writes a few small
    /// ones), builds a v1 and a v2 package of them, reads the v2 one back, then builds a newer
    /// release as a "site" and checks the v2 package for updates against its site XML.
    /// </summary>
    public static class FirmwareExample
    {
        public static int Run(string[] args)
        {
            var work = Path.Combine(Path.GetTempPath(), "FirmwareExample");
            if (Directory.Exists(work))
            {
                Directory.Delete(work, true);
            }
            var local = Directory.CreateDirectory(Path.Combine(work, "local")).FullName;
            var site = Directory.CreateDirectory(Path.Combine(work, "site")).FullName;
            var input = args.Length > 0 ? Path.GetFullPath(args[0]) : WriteSampleFiles(Directory.CreateDirectory(Path.Combine(work, "input")).FullName);
            var hexPaths = Directory.GetFiles(input, "*.hex").OrderBy(path => path).ToList();
            var nxeFiles = Directory.GetFiles(input, "*.nxe").Concat(Directory.GetFiles(input, "*.NXE")).Distinct()
                .Select(path => new NxeFileInfo { path = path, ver = new byte[] { 5, 1, 10 }.FirstOrDefault(t => FirmwareCreator.GetNxePath(t) == Path.GetFileName(path).ToUpper()) }).ToList();
            Console.WriteLine($"input {input}: {hexPaths.Count} HEX, {nxeFiles.Count} NXE; output {work}");

            var v1 = Path.Combine(local, "fw1.mlp");
            FirmwareCreator.Create(hexPaths, v1, "http://localhost/fw", "fw1", "fw1.xml", "");
            Console.WriteLine($"v1 package {v1}: {new FileInfo(v1).Length} bytes");

            var v2 = Path.Combine(local, "fw.mlp");
            FirmwareCreator.CreateV2(Products(hexPaths, DateTime.Today.AddDays(-30)), nxeFiles, new RipeFileInfo[0], new CustomFreqFragmentFileInfo[0], new UtilsFileInfo[0],
                v2, "http://localhost/fw", "fw", "fw.xml", "");
            Console.WriteLine($"v2 package {v2}: {new FileInfo(v2).Length} bytes");
            foreach (var product in FirmwareCreator.GetFwDeviceInfos(v2, 255, 255, 5, out var stream))
            {
                var name = DevFactory.Instance.GetDevicesCollection().GetDeviceDescription(product.Type, product.SubType).Name;
                Console.WriteLine($"  {product.Type}/{product.SubType} {name} ({product.DevName}) {product.CustomDescription} NXE '{product.NxeFile}'");
                foreach (var hex in product.HexFiles)
                {
                    Console.WriteLine($"    {hex.Key}: {hex.Value.path} revision {hex.Value.revision}");
                }
            }

            // The same files released again later: the site's package and its site XML.
            Thread.Sleep(1100);
            FirmwareCreator.CreateV2(Products(hexPaths, DateTime.Today), nxeFiles, new RipeFileInfo[0], new CustomFreqFragmentFileInfo[0], new UtilsFileInfo[0],
                Path.Combine(site, "fw.mlp"), "http://localhost/fw", "fw", "fw.xml", "");
            IDownloader downloader = new SiteXmlDownloader(Path.Combine(site, "fw_v3.xml"), Path.Combine(work, "downloaded.mlp"));
            FirmwareCreator.Load(v2, out var zip, out var decrypted);
            var newer = FirmwareCreator.CheckUpdate(zip, ref downloader, out var description);
            zip.Close();
            decrypted.Close();
            Console.WriteLine($"CheckUpdate against {Path.Combine(site, "fw_v3.xml")}: {newer}");
            Console.Write(description);
            if (newer)
            {
                Console.WriteLine($"DownloadUpdate: {FirmwareCreator.DownloadUpdate(downloader)} {downloader.DownloadError}");
            }

            return 0;
        }

        /// <summary>
        /// One product per device the HEX files identify, its files in name order; the caller's
        /// date is the files' release date.
        /// </summary>
        private static List<FwDeviceInfo> Products(IEnumerable<string> hexPaths, DateTime date)
        {
            var catalogue = DevFactory.Instance.GetDevicesCollection();
            var identified = hexPaths.Select(path =>
            {
                using (var stream = File.OpenRead(path))
                {
                    var known = FirmwareCreator.GetTypeAndRevision(path, stream, out var type, out var subType, out _);
                    return new { path, known, type, subType };
                }
            }).Where(hex => hex.known);
            return identified.GroupBy(hex => Tuple.Create(hex.type, hex.subType)).Select(device =>
            {
                var files = device.Select((hex, index) => new { hex, index })
                    .ToDictionary(item => item.index + 1, item => new HexFileInfo { path = item.hex.path, date = date.ToShortDateString() });
                // Unknown devices share one name: their type and subtype tell them apart.
                var name = catalogue.GetDeviceDescription(device.Key.Item1, device.Key.Item2).Name;
                var desc = name == "Неизвестное устройство" ? $"{device.Key.Item1}/{device.Key.Item2}" : "";
                return new FwDeviceInfo(device.Key.Item1, device.Key.Item2, desc, files);
            }).ToList();
        }

        /// <summary>
        /// Панель-2-ПРО (two files: identity records 0x80 and 0x81), РР-И ПРО, and an NXE.
        /// </summary>
        private static string WriteSampleFiles(string folder)
        {
            File.WriteAllLines(Path.Combine(folder, "panel2_main.hex"), new[] { Record(0x80, 0, 0x5C, 3), Record(0, 0x100, 1, 2, 3, 4), ":00000001FF" });
            File.WriteAllLines(Path.Combine(folder, "panel2_radio.hex"), new[] { Record(0x81, 0, 0, 0x5C, 0x01, 0x2C), Record(0, 0x100, 5, 6), ":00000001FF" });
            File.WriteAllLines(Path.Combine(folder, "rri.hex"), new[] { Record(0x80, 0, 0xB6, 7), Record(0, 0x200, 8, 9), ":00000001FF" });
            File.WriteAllText(Path.Combine(folder, "RROP.NXE"), "NXE");
            return folder;
        }

        /// <summary>
        /// One Intel HEX record ':' SS AAAA TT DD.. CC.
        /// </summary>
        private static string Record(int type, int address, params byte[] data)
        {
            var bytes = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
            bytes.AddRange(data);
            bytes.Add((byte)-bytes.Sum(b => b));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }
    }
}
