using System.Runtime.InteropServices;

namespace ldv
{
    /// <summary>
    /// Destination of an outgoing message, 11 bytes. Byte 0 is the address type (1 subnet/node,
    /// 2 Neuron ID, 0x80 | size for a group); byte 1 the node (bits 0-6) and domain index (bit 7),
    /// or the domain index alone; byte 2 retry (low nibble) and repeat timer (high nibble); byte 3
    /// the transmit timer; byte 4 the subnet or group; bytes 5-10 the Neuron ID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 11)]
    public unsafe struct SendAddrDtl
    {
        public byte type;
        public byte node;
        public byte retry;
        public byte tx_timer;
        public byte subnet;
        public fixed byte nid[6];
    }
}
