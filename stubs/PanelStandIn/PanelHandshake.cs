// Stand-in for a panel (see PanelServer.cs): the panel's side of the password handshake of
// CryptoWebPort and CryptoUsb.
//
// Frames: 0x80|n, n bytes, then the XOR of all bytes before it.
//   client: 86 06 sub r0 r1 r2 r3 xor    sub 0 = plain channel (CryptoWebPort), 1 = USB packets (CryptoUsb)
//   panel:  86 06 sub s0 s1 s2 s3 xor    the panel's random
//   client: 91 07 h0 .. h15 xor          h = MD5(r0..r3, MD5(UTF-8 password), s0..s3)
//   panel:  82 07 status xor             status 1 = password accepted, 0 = refused (session ends)
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace PanelStandIn
{
    public static class PanelHandshake
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Runs the panel's side of the handshake; true when the password is right.
        /// </summary>
        /// <param name="usbFrames">True when the client asked for the USB adapter's packets.</param>
        public static bool Accept(Stream stream, byte[] passwordMd5, out bool usbFrames)
        {
            usbFrames = false;
            var pack1 = ReadFrame(stream);
            if (pack1 == null || pack1.Length != 8 || pack1[1] != 6) return false;

            usbFrames = pack1[2] == 1;
            var serverRnd = new byte[4];
            lock (random)
            {
                random.NextBytes(serverRnd);
            }
            WriteFrame(stream, 6, pack1[2], serverRnd[0], serverRnd[1], serverRnd[2], serverRnd[3]);

            var pack2 = ReadFrame(stream);
            if (pack2 == null || pack2.Length != 19 || pack2[1] != 7) return false;

            byte[] expected;
            using (var md5 = MD5.Create())
            {
                expected = md5.ComputeHash(pack1.Skip(3).Take(4).Concat(passwordMd5).Concat(serverRnd).ToArray());
            }
            var accepted = pack2.Skip(2).Take(16).SequenceEqual(expected);
            WriteFrame(stream, 7, (byte)(accepted ? 1 : 0));
            return accepted;
        }

        /// <summary>
        /// Reads one whole frame, or null when the stream ends or the frame is malformed.
        /// </summary>
        public static byte[] ReadFrame(Stream stream)
        {
            var header = stream.ReadByte();
            if (header < 0 || (header & 0x80) == 0) return null;

            var frame = new byte[(header & 0x7F) + 2];
            frame[0] = (byte)header;
            for (var offset = 1; offset < frame.Length;)
            {
                var read = stream.Read(frame, offset, frame.Length - offset);
                if (read == 0) return null;
                offset += read;
            }
            return Xor(frame, frame.Length - 1) == frame[frame.Length - 1] ? frame : null;
        }

        /// <summary>
        /// Writes 0x80|n, the n bytes of body, and the XOR.
        /// </summary>
        public static void WriteFrame(Stream stream, params byte[] body)
        {
            var frame = new byte[body.Length + 2];
            frame[0] = (byte)(0x80 | body.Length);
            Array.Copy(body, 0, frame, 1, body.Length);
            frame[frame.Length - 1] = Xor(frame, frame.Length - 1);
            stream.Write(frame, 0, frame.Length);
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
