/*
 * Dispatches to one example chosen by the first argument, passes the remaining arguments on, and
 * returns that example's exit code.
 */
using System;
using System.Linq;

namespace Examples
{
    /// <summary>
    /// One short example per part; the first argument picks the part.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the part is empty and falls through to the usage text, returning
            // 1. The match is case-sensitive, so "UDP" also prints the usage.
            var part = args.Length > 0 ? args[0] : "";
            var rest = args.Skip(1).ToArray();
            switch (part)
            {
                case "udp": return UdpExample.Run(rest);
                case "hid": return HidExample.Run(rest);
                case "report": return ReportExample.Run(rest);
                case "agents": return AgentsExample.Run(rest);
                case "firmware": return FirmwareExample.Run(rest);
                case "transport": return TransportExample.Run(rest);
                case "lon": return LonExample.Run(rest);
                case "panel": return PanelExample.Run(rest);
                default:
                    Console.WriteLine("usage: Examples.exe <udp|hid|report|agents|firmware|transport|lon|panel> [arguments]");
                    return 1;
            }
        }
    }
}
