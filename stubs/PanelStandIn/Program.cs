// Stand-in for a panel reached over Ethernet or through the maker's cloud relay (the device and
// the relay server can't be had here): the console program. See PanelServer.cs.
using System;
using System.Linq;
using System.Threading;

namespace PanelStandIn
{
    public static class Program
    {
        private const string Usage =
            "usage: PanelStandIn.exe --ethernet PORT --cloud PORT --password PASSWORD --serial SN\n" +
            "  binds 127.0.0.1 only; PORT 0 takes a free port; runs until it is killed";

        public static int Main(string[] args)
        {
            int? ethernetPort = null, cloudPort = null;
            string password = null, serial = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--ethernet": ethernetPort = int.Parse(args[i + 1]); break;
                    case "--cloud": cloudPort = int.Parse(args[i + 1]); break;
                    case "--password": password = args[i + 1]; break;
                    case "--serial": serial = args[i + 1]; break;
                }
            }
            if (ethernetPort == null || cloudPort == null || password == null || serial == null)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            var server = new PanelServer(ethernetPort.Value, cloudPort.Value, password, serial);
            server.Start();
            Console.WriteLine($"PanelStandIn {serial}: Ethernet 127.0.0.1:{server.EthernetPort}, cloud relay 127.0.0.1:{server.CloudPort}");
            Console.WriteLine($"LON domain {LonInterface.Domain:X2}, subnet {LonInterface.Subnet}: interface node {LonInterface.InterfaceNode}, nodes " +
                string.Join(", ", server.Lon.Nodes.Select(n => n.Domains[0].Node)) + $" (segment controller {LonInterface.ControllerNode})");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
