// Stand-in for a panel (see PanelServer.cs): the panel's side of a session after the handshake.
// For now it echoes every byte it receives.
//
// The stream carries what the client's channel writes: over "webi" the bytes as they are; with
// usbFrames (CryptoUsb: "ethernet+usb" and the cloud) the USB adapter's packets, 64 bytes each,
// zero-padded (UsbWrapper), and the panel answers in packets of the same size.
using System.IO;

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

        public PanelSession(Stream stream, bool usbFrames)
        {
            this.stream = stream;
            this.usbFrames = usbFrames;
        }

        /// <summary>
        /// Serves the session until the stream ends: echoes each chunk, or each whole packet.
        /// </summary>
        public void Run()
        {
            var buffer = new byte[usbFrames ? UsbPacketSize : 1024];
            int read;
            while ((read = usbFrames ? ReadPacket(buffer) : stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                stream.Write(buffer, 0, read);
            }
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
    }
}
