using System;
using Core;
using Telvanor.WraperOpenLDV;

namespace Examples
{
    /// <summary>
    /// lon [interface]: opens the LON interface of the OpenLDV driver (the ldv32 stand-in's
    /// "LON1" here), prints its address and the interfaces the driver knows.
    /// </summary>
    public static class LonExample
    {
        public static int Run(string[] args)
        {
            var name = args.Length > 0 ? args[0] : "LON1";
            using (var adapter = new LonAdapter(new OpenLDVapi()))
            {
                adapter.Open(name);
                try
                {
                    Console.WriteLine($"interfaces: {string.Join(", ", adapter.EnumDevice())}");
                    IAddres address = adapter.GetAddress();
                    Console.WriteLine($"{name} address: domain {address.DomenID[0]:X2} (length {address.DomenLenght}), subnet {address.SegmentAddres}, node {address.NodeAddres}");
                    Console.WriteLine($"{name} Neuron ID: {BitConverter.ToString(adapter.GetAdapterNid().GetNID())}");
                }
                finally
                {
                    adapter.Close();
                }
            }
            return 0;
        }
    }
}
