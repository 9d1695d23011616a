/*
 * Lists the names of the attached USB adapters that UsbAdapterUtils enumerates. It then maps a
 * VID, PID and product string, taken from the arguments or from built-in defaults, to a device
 * type and subtype with TryGetDevTypeAndSubtypeForUSBVidPid, and prints that pair or "unknown".
 */
using System;
using System.Globalization;
using HidUtils;

namespace Examples
{
    /// <summary>
    /// hid [vid pid product]: lists the attached adapters and maps a VID/PID and product string
    /// to the device type and subtype.
    /// </summary>
    public static class HidExample
    {
        public static int Run(string[] args)
        {
            var adapters = UsbAdapterUtils.Enum();
            Console.WriteLine($"adapters attached: {adapters.Count}");
            foreach (var name in adapters)
            {
                Console.WriteLine($"  {name}");
            }

            // The arguments are positional, so a PID or product can only be given after a VID. A
            // missing product is passed as an empty string.
            var vid = args.Length > 0 ? ParseNumber(args[0]) : 0x2BA9;
            var pid = args.Length > 1 ? ParseNumber(args[1]) : 0x01;
            var product = args.Length > 2 ? args[2] : "";
            var known = UsbAdapterUtils.TryGetDevTypeAndSubtypeForUSBVidPid(vid, pid, product, out var type, out var subType);
            Console.WriteLine($"VID 0x{vid:X4} PID 0x{pid:X4} \"{product}\": {(known ? $"type {type}, subtype {subType}" : "unknown")}");
            return 0;
        }

        /// <summary>
        /// Accepts hex with a "0x" prefix in either case, or plain decimal: "0x01" parses "01" as
        /// hex to 1, and "17" parses to 17. int.Parse throws FormatException on anything else, and
        /// that ends the run.
        /// </summary>
        private static int ParseNumber(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(text.Substring(2), NumberStyles.HexNumber)
                : int.Parse(text);
        }
    }
}
