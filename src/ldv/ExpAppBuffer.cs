using System.Runtime.InteropServices;

namespace ldv
{
    /// <summary>
    /// One explicit message as it crosses the driver, 257 bytes: the 2-byte NI header (command
    /// and queue, then the count of the bytes after it), the 3-byte message header, the 11-byte
    /// address and the message data from offset 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 257)]
    public struct ExpAppBuffer
    {
        /// <summary>
        /// NI command in the high nibble (<see cref="NI_QueueCmd"/> or <see cref="NI_NoQueueCmd"/>),
        /// queue in the low nibble (<see cref="NI_Queue"/>).
        /// </summary>
        [FieldOffset(0)] public byte q;

        /// <summary>
        /// Bytes after the NI header: 3 + 11 + msg_length for a message, 0 for an immediate
        /// command.
        /// </summary>
        [FieldOffset(1)] public byte length;

        /// <summary>
        /// Bits 0-3 tag, bit 4 authenticated, bits 5-6 service type, bit 7 message type (0 explicit).
        /// </summary>
        [FieldOffset(2)] public byte msg_hdr0;

        /// <summary>
        /// Bit 0 response, bit 3 explicit address, bits 4-5 completion code, bit 7 priority.
        /// </summary>
        [FieldOffset(3)] public byte msg_hdr1;

        /// <summary>
        /// Length of the data: the code byte and what follows it.
        /// </summary>
        [FieldOffset(4)] public byte msg_length;

        /// <summary>
        /// Destination of an outgoing message.
        /// </summary>
        [FieldOffset(5)] public SendAddrDtl addr;

        /// <summary>
        /// Source of an incoming message or a response (the same 11 bytes).
        /// </summary>
        [FieldOffset(5)] public RespAddrDtl resp_addr;

        [FieldOffset(16)] public MsgData data;
    }
}
