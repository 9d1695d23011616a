/*
 * Checks a UDP file transfer end to end, against the local machine by default. It writes 5000
 * seeded random bytes as firmware.hex beside the UdpUtils library, starts a Receiver and a Sender
 * on the port, waits until the receiver reports the whole packet, and compares the receiver's file
 * with the sent bytes. It then repeats the transfer on port + 1 with a Receiver2, which queues the
 * bytes instead of writing a file. The exit code is 0 only when both transfers finish within their
 * timeouts and both copies match.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UdpUtils;

namespace Examples
{
    /// <summary>
    /// udp [address port]: a Sender sends the *.hex file beside the library to a Receiver, which
    /// writes it back as &lt;packet number&gt;.hex; then a second Sender sends it to a Receiver2,
    /// which queues the reassembled bytes.
    /// </summary>
    public static class UdpExample
    {
        public static int Run(string[] args)
        {
            var address = args.Length > 0 ? args[0] : "127.0.0.1";
            var port = args.Length > 1 ? int.Parse(args[1]) : 9050;
            // This folder holds both the file the sender sends and the copy the Receiver writes
            // back.
            var folder = Path.GetDirectoryName(typeof(Sender).Assembly.Location);

            // The sender takes the first *.hex in the library's folder: leave only ours there.
            foreach (var old in Directory.GetFiles(folder, "*.hex"))
            {
                File.Delete(old);
            }
            var sent = new byte[5000];
            // Seed 7 makes the content the same on every run.
            new Random(7).NextBytes(sent);
            var sentPath = Path.Combine(folder, "firmware.hex");
            File.WriteAllBytes(sentPath, sent);
            Console.WriteLine($"sending {sent.Length} bytes of {sentPath} to {address}:{port}");

            var whole = new ManualResetEventSlim();
            var receiver = new Receiver(port, (time, text, main, index) =>
            {
                Console.WriteLine($"receiver: {time} {text}");
                // Only a status text containing this marker signals the whole file; every other
                // text is just logged.
                if (text.Contains("ЦЕЛИКОМ"))
                {
                    whole.Set();
                }
            });
            var sender = new Sender(address, port, (time, text, main, index) => Console.WriteLine($"sender: {time} {text}"));
            var ok = whole.Wait(10000);
            receiver.Stop();
            sender.Stop();
            // After the cleanup above, any other *.hex file in the folder is the receiver's copy.
            // If there is none, an empty array is used, and it fails the comparison.
            var received = Directory.GetFiles(folder, "*.hex").FirstOrDefault(path => path != sentPath);
            var bytes = received == null ? new byte[0] : File.ReadAllBytes(received);
            Console.WriteLine($"Receiver: {(ok ? "whole packet" : "timed out")}, file {Path.GetFileName(received)} of {bytes.Length} bytes, equal to the sent one: {bytes.SequenceEqual(sent)}");
            if (received != null)
            {
                File.Delete(received);
            }

            var queued = new ManualResetEventSlim();
            // A separate port keeps the second pair apart from the first. The callback fires when
            // Receiver2 queues data, and GetQueueItem is only called once that has happened.
            var receiver2 = new Receiver2(port + 1, () => queued.Set());
            var sender2 = new Sender(address, port + 1, (time, text, main, index) => Console.WriteLine($"sender: {time} {text}"));
            var ok2 = queued.Wait(10000);
            var item = ok2 ? receiver2.GetQueueItem() : new byte[0];
            receiver2.Stop();
            sender2.Stop();
            Console.WriteLine($"Receiver2: {(ok2 ? "queued" : "timed out")}, {item.Length} bytes, equal to the sent one: {item.SequenceEqual(sent)}");
            File.Delete(sentPath);
            // Both waits and both byte comparisons must succeed for a 0 exit code.
            return ok && ok2 && bytes.SequenceEqual(sent) && item.SequenceEqual(sent) ? 0 : 1;
        }
    }
}
