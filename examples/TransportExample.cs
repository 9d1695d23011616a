/*
 * Sends one message over the transport channel that TransportChannelFactory chooses from the
 * connection string, and prints the answer's bytes. The factory fills in the AdapterDescription
 * passed to it, so its name and connection string can be printed before the channel opens. An open
 * failure, a failed write or a missing answer each prints a message and returns 1.
 */
using System;
using System.Text;
using BaseAdapter.Exceptions;
using BaseAdapterTransport.Core.Transport;
using BaseLonPackets.Packets;
using BaseLonPackets.Transport;
using Core.Adapters;
using Core.Utils;

namespace Examples
{
    /// <summary>
    /// transport CONNECTION-STRING [message]: opens the channel that the connection string asks for
    /// (e.g. against stubs/PanelStandIn), sends one message (by default the adapter frame that reads
    /// the adapter's Neuron ID) and prints the answer's bytes.
    /// </summary>
    public static class TransportExample
    {
        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Examples.exe transport CONNECTION-STRING [message]");
                return 1;
            }

            var description = new AdapterDescription();
            // The out value from the factory is discarded; only the channel and the filled-in
            // description are used.
            using (var channel = new TransportChannelFactory().CreateTransportChannel(args[0], description, out _))
            {
                Console.WriteLine($"{description.Name}: {description.ConnectionString}");
                try
                {
                    channel.Open();
                }
                catch (OpenAdapterException e)
                {
                    Console.WriteLine($"open failed: {e.Message}");
                    return 1;
                }
                Console.WriteLine($"opened: {channel.ChannelIdent}");

                // Without a message argument the payload is a ReadNid packet wrapped by
                // LonTransport.ToLonData. A given message is sent as its raw UTF-8 bytes with no
                // framing.
                var message = args.Length > 1 ? Encoding.UTF8.GetBytes(args[1]) : LonTransport.ToLonData(new ReadNid().GetData());
                if (!channel.Write(message))
                {
                    Console.WriteLine("write failed");
                    return 1;
                }
                // A single Read is taken as the whole answer, and null means that none arrived.
                var answer = channel.Read();
                if (answer == null)
                {
                    Console.WriteLine("no answer");
                    return 1;
                }
                Console.WriteLine($"sent {message.Length} bytes, received {answer.Length}: {Arrays.ArrayToString(answer)}");
                channel.Close();
            }
            return 0;
        }
    }
}
