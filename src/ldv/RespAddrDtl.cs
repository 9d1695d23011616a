using System.Runtime.InteropServices;

namespace ldv
{
    /// <summary>
    /// Address of an incoming message or a response, 11 bytes: the domain index (bit 0 of byte
    /// 0), the source subnet and node, then the destination subnet and node (or group).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 11)]
    public unsafe struct RespAddrDtl
    {
        public byte domain;
        public byte src_subnet;
        public byte src_node;
        public byte dst_subnet;
        public byte dst_node;
        public fixed byte rsvd[6];
    }
}
