using System.Runtime.InteropServices;

namespace ldv
{
    /// <summary>
    /// The data of an explicit message as the receiver sees it: the code, then the data. Same
    /// layout as <see cref="MsgData"/>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 241)]
    public unsafe struct ExplicitMsg
    {
        public byte code;
        public fixed byte data[240];
    }
}
