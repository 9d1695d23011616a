using System.Runtime.InteropServices;

namespace ldv
{
    /// <summary>
    /// Message data: the message code and up to 240 data bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 241)]
    public unsafe struct MsgData
    {
        public byte code;
        public fixed byte data[240];
    }
}
