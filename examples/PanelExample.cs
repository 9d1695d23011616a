/*
 * Runs a read-modify-write round trip on a node's main internal RAM through a PanelAdapter opened
 * with the given connection string. After opening, it prints the adapter's own address, version
 * and NID. It then reads 8 bytes at 0x10 from the node, writes back each byte plus one, reads them
 * again, winks the node and prints the statistics. The node's domain comes from the adapter's own
 * address, so only the subnet and node can be chosen.
 */
using System;
using System.Linq;
using BaseAdapter.Exceptions;
using BaseLonPackets;
using Core;
using Core.Utils;

namespace Examples
{
    /// <summary>
    /// panel CONNECTION-STRING [subnet node]: opens the LON adapter of a panel (e.g.
    /// stubs/PanelStandIn), reads 8 bytes of a node's RAM, writes them back incremented, reads them
    /// again, winks the node and prints the adapter's statistics.
    /// </summary>
    public static class PanelExample
    {
        public static int Run(string[] args)
        {
            // The subnet and node must be given together. One argument uses subnet 3 and node 5,
            // three arguments parse both as bytes, and any other count prints the usage and
            // returns 1.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.WriteLine("usage: Examples.exe panel CONNECTION-STRING [subnet node]");
                return 1;
            }

            using (var adapter = new PanelAdapter())
            {
                try
                {
                    // Only open and domain-query failures are reported as "open failed"; any other
                    // exception propagates out of Run.
                    adapter.Open(args[0]);
                }
                catch (Exception e) when (e is OpenAdapterException || e is QueryDomainException)
                {
                    Console.WriteLine($"open failed: {e.Message}");
                    return 1;
                }
                var own = adapter.GetAddress();
                Console.WriteLine($"{adapter.Description.Name} {adapter.Description.ConnectionString}: adapter {own}, version {adapter.GetVersion()}, NID {Arrays.ArrayToString(adapter.GetAdapterNid().GetNID())}");

                var node = new LonAddress(own.ShortDomenAddres, args.Length == 3 ? byte.Parse(args[1]) : (byte)3, args.Length == 3 ? byte.Parse(args[2]) : (byte)5);
                // The null-conditional yields null when the read gets no answer, which returns 1
                // before anything is written.
                var before = adapter.Read(node, 8, 0x10, AdapterMemoryOperations.MainIntRAM)?.Data;
                if (before == null)
                {
                    Console.WriteLine($"node {node}: no answer");
                    return 1;
                }
                Console.WriteLine($"node {node} RAM 0010: {Arrays.ArrayToString(before)}");
                // The increment wraps in byte arithmetic, so 0xFF becomes 0x00. The read below
                // shows whether the node kept the new values.
                var written = adapter.Write(node, before.Select(b => (byte)(b + 1)).ToArray(), 8, 0x10, AdapterMemoryOperations.MainIntRAM);
                // A null read-back is printed as "no answer" rather than ending the run, because
                // the write has already happened.
                var after = adapter.Read(node, 8, 0x10, AdapterMemoryOperations.MainIntRAM)?.Data;
                Console.WriteLine($"written: {written}, read back: {(after == null ? "no answer" : Arrays.ArrayToString(after))}");

                adapter.Wink(node);
                Console.WriteLine($"node {node} winked");
                var statistics = adapter.GetStatistics();
                Console.WriteLine($"statistics: layer 2 received {statistics.Layer2Received}, layer 3 transmitted {statistics.Layer3Transmitted}, transmission errors {statistics.TransmissionErrors}");
                adapter.Close();
            }
            return 0;
        }
    }
}
