/*
 * Tests the UdpUtils file transfer over the loopback interface. Each test writes a fixed 3000-byte
 * sent.hex next to the UdpUtils assembly. A Sender, started by its constructor, sends it to a
 * port. Receiver writes the received file into the same folder, and Receiver2 queues each
 * reassembled packet.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using UdpUtils;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    public class UdpUtilsTests
    {
        /// <summary>
        /// Sender takes its .hex file from this folder, and Receiver writes the received file here
        /// as well.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(typeof(Sender).Assembly.Location);

        private static byte[] PutHexFile()
        {
            // Old .hex files are removed first, so afterwards the folder holds sent.hex and at
            // most the file just received.
            foreach (var old in Directory.GetFiles(Folder, "*.hex"))
            {
                File.Delete(old);
            }
            var data = new byte[3000];
            // The fixed seed makes the file contents the same on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(Folder, "sent.hex"), data);
            return data;
        }

        [Fact]
        public void ReceiverWritesTheSentFileInOrder()
        {
            var sent = PutHexFile();
            var whole = new ManualResetEventSlim();
            var first = false;
            // The callback's status text marks both the start of the transfer and the moment the
            // whole file has been received.
            var receiver = new Receiver(19061, (time, text, main, index) =>
            {
                first |= text.StartsWith("НАЧАЛО");
                if (text.Contains("ЦЕЛИКОМ")) whole.Set();
            });
            var senderDone = new ManualResetEventSlim();
            var sender = new Sender("127.0.0.1", 19061, (time, text, main, index) =>
            {
                if (text.StartsWith("ОТПРАВЛЕНО")) senderDone.Set();
            });
            Assert.True(whole.Wait(10000));
            Assert.True(senderDone.Wait(10000));
            receiver.Stop();
            sender.Stop();
            Assert.True(first);
            // The received file is the only .hex file in the folder other than sent.hex.
            var received = Directory.GetFiles(Folder, "*.hex").Single(path => !path.EndsWith("sent.hex"));
            Assert.Equal(sent, File.ReadAllBytes(received));
            File.Delete(received);
        }

        [Fact]
        public void Receiver2QueuesTheReassembledPacketAndDropsAGap()
        {
            var sent = PutHexFile();
            var queued = new SemaphoreSlim(0);
            // Each packet that is queued releases the semaphore once, so its count is the number
            // of items still waiting.
            var receiver = new Receiver2(19062, () => queued.Release());
            using (var client = new UdpClient())
            {
                // A packet whose second part is missing is dropped.
                var broken = UdpPacket.GetPackets(new byte[30], 10, 1, 1);
                client.Send(broken[0], broken[0].Length, "127.0.0.1", 19062);
                client.Send(broken[2], broken[2].Length, "127.0.0.1", 19062);
                Thread.Sleep(200);
                Assert.Equal(0, queued.CurrentCount);
            }

            var senderDone = new ManualResetEventSlim();
            var sender = new Sender("127.0.0.1", 19062, (time, text, main, index) =>
            {
                if (text.StartsWith("ОТПРАВЛЕНО")) senderDone.Set();
            });
            Assert.True(queued.Wait(10000));
            Assert.True(senderDone.Wait(10000));
            // The pause lets any later packet arrive, so a second queued item would show in the
            // final count.
            Thread.Sleep(100);
            receiver.Stop();
            sender.Stop();
            Assert.Equal(sent, receiver.GetQueueItem());
            // After the one Wait, the count must be back at zero, so only the sender's packet was
            // queued.
            Assert.Equal(0, queued.CurrentCount);
        }

        [Fact]
        public void SenderReportsASendErrorOnce()
        {
            PutHexFile();
            var events = 0;
            // The count is updated with Interlocked because the callback can run off the test
            // thread. Exactly two callbacks are expected within half a second.
            var sender = new Sender("::1", 19064, (time, text, main, index) => Interlocked.Increment(ref events));
            Thread.Sleep(500);
            sender.Stop();
            Assert.Equal(2, events);
        }
    }
}
