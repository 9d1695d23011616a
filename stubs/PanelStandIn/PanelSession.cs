// Stand-in for a panel (see PanelServer.cs): the panel's side of a session after the handshake. It
// answers the frames of LonTransport (src/BaseLonPackets/Transport/LonTransport.cs) through the
// panel's LON interface (LonInterface.cs), one answer a frame:
//   in:  D9 len type payload xor    type 04 a command, 05 a poll for a received packet
//   out: 9D len status data xor     status bit 7 set on success, bit 0 while encrypting; else an
//                                   error code (bytes that are no frame get 9D 00 01 9C)
//
// The stream carries what the client's channel writes: over "webi" the bytes as they are; with
// usbFrames (CryptoUsb: "ethernet+usb" and the cloud) the USB adapter's packets, 64 bytes each,
// zero-padded (UsbWrapper): a frame starts a packet and may go on in the next ones, and the panel
// answers in packets of the same size.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PanelStandIn
{
    public class PanelSession
    {
        /// <summary>
        /// Size of a USB adapter packet (UsbWrapper.ReportSize).
        /// </summary>
        public const int UsbPacketSize = 64;

        private readonly Stream stream;
        private readonly bool usbFrames;
        private readonly LonInterface lon;

        public PanelSession(Stream stream, bool usbFrames, LonInterface lon)
        {
            this.stream = stream;
            this.usbFrames = usbFrames;
            this.lon = lon;
        }

        /// <summary>
        /// Serves the session until the stream ends.
        /// </summary>
        public void Run()
        {
            var pending = new List<byte>();
            var buffer = new byte[usbFrames ? UsbPacketSize : 1024];
            int read;
            while ((read = usbFrames ? ReadPacket(buffer) : stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                pending.AddRange(buffer.Take(read));
                while (pending.Count > 0)
                {
                    if (pending[0] != 0xD9)
                    {
                        Answer(LonInterface.BadFrame, null);
                        pending.Clear();
                        break;
                    }
                    if (pending.Count < 2 || pending.Count < pending[1] + 4)
                    {
                        break;
                    }
                    var frame = pending.Take(pending[1] + 4).ToArray();
                    pending.RemoveRange(0, frame.Length);
                    if (usbFrames)
                    {
                        // The rest of the packet is padding.
                        pending.Clear();
                    }
                    byte[] data = null;
                    var status = Xor(frame, frame.Length - 1) == frame[frame.Length - 1]
                        ? lon.Handle(frame[2], frame.Skip(3).Take(frame[1]).ToArray(), out data)
                        : LonInterface.BadFrame;
                    Answer(status, data);
                }
            }
        }

        private void Answer(byte status, byte[] data)
        {
            data = data ?? new byte[0];
            var frame = new byte[] { 0x9D, (byte)data.Length, status }.Concat(data).Concat(new byte[1]).ToArray();
            frame[frame.Length - 1] = Xor(frame, frame.Length - 1);
            if (usbFrames)
            {
                frame = frame.Concat(new byte[(UsbPacketSize - frame.Length % UsbPacketSize) % UsbPacketSize]).ToArray();
            }
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Reads one whole USB packet into the buffer; 0 when the stream ends first.
        /// </summary>
        private int ReadPacket(byte[] packet)
        {
            for (var offset = 0; offset < UsbPacketSize;)
            {
                var read = stream.Read(packet, offset, UsbPacketSize - offset);
                if (read == 0) return 0;
                offset += read;
            }
            return UsbPacketSize;
        }

        private static byte Xor(byte[] data, int count)
        {
            byte xor = 0;
            for (var i = 0; i < count; i++)
            {
                xor ^= data[i];
            }
            return xor;
        }
    }
}
