/*
 * Runs a LonAdapter built over the OpenLDV API against one named interface. It opens the interface
 * and prints the interfaces the driver enumerates, plus the interface's own domain, subnet, node
 * and Neuron ID. It then addresses a node to write four bytes to RAM at 0x40, read them back,
 * fetch its Neuron ID and wink it, and finally prints the interface's statistics. Close runs in a
 * finally block, inside the using block that disposes the adapter.
 */
using System;
using Core;
using Telvanor.WraperOpenLDV;

namespace Examples
{
    /// <summary>
    /// lon [interface [node]]: opens the LON interface of the OpenLDV driver (the ldv32 stand-in's
    /// "LON1" here), prints its address and the interfaces the driver knows, then writes and reads
    /// back a node's RAM (subnet 1, default node 5), winks the node and prints the interface's
    /// statistics.
    /// </summary>
    public static class LonExample
    {
        public static int Run(string[] args)
        {
            var name = args.Length > 0 ? args[0] : "LON1";
            // int.Parse throws on a non-numeric node argument before the adapter is created or
            // opened.
            var nodeNumber = args.Length > 1 ? int.Parse(args[1]) : 5;
            using (var adapter = new LonAdapter(new OpenLDVapi()))
            {
                adapter.Open(name);
                try
                {
                    Console.WriteLine($"interfaces: {string.Join(", ", adapter.EnumDevice())}");
                    IAddres address = adapter.GetAddress();
                    Console.WriteLine($"{name} address: domain {address.DomenID[0]:X2} (length {address.DomenLenght}), subnet {address.SegmentAddres}, node {address.NodeAddres}");
                    Console.WriteLine($"{name} Neuron ID: {BitConverter.ToString(adapter.GetAdapterNid().GetNID())}");

                    // The node's address is built from the interface's first domain byte and its
                    // subnet value, with the node number from the arguments.
                    var node = new LonAddress(new byte[] { address.DomenID[0] }, 1, address.SegmentAddres, nodeNumber);
                    var data = new byte[] { 0x12, 0x34, 0x56, 0x78 };
                    // The same four bytes at the same offset are read back below, so a matching
                    // read shows that the write reached the node's RAM.
                    var written = adapter.Write(node, data, data.Length, 0x40, AdapterMemoryOperations.RAM);
                    Console.WriteLine($"node {nodeNumber}: wrote {BitConverter.ToString(data)} at 0x40: {written}");
                    var read = adapter.Read(node, data.Length, 0x40, AdapterMemoryOperations.RAM);
                    // Read returns null when the node gives no answer, and this prints "no answer"
                    // instead of dereferencing it.
                    Console.WriteLine($"node {nodeNumber}: read at 0x40: {(read == null ? "no answer" : BitConverter.ToString(read.Data))}");
                    // GetNid is handled the same way: a null result is printed as "no answer".
                    var nid = adapter.GetNid(node);
                    Console.WriteLine($"node {nodeNumber} Neuron ID: {(nid == null ? "no answer" : BitConverter.ToString(nid.GetNID()))}");
                    adapter.Wink(node);
                    Console.WriteLine($"node {nodeNumber}: winked");

                    var statistics = adapter.GetStatistics();
                    Console.WriteLine($"statistics: transmission errors {statistics.TransmissionErrors}, layer 2 received {statistics.Layer2Received}, layer 3 transmitted {statistics.Layer3Transmitted}");
                }
                finally
                {
                    // Close also runs when a call above throws, and it runs before the using block
                    // disposes the adapter.
                    adapter.Close();
                }
            }
            return 0;
        }
    }
}
