namespace ldv
{
    /// <summary>
    /// Immediate NI commands: one byte and a zero length, no queue.
    /// </summary>
    public enum NI_NoQueueCmd : byte
    {
        /// <summary>
        /// Resets the network interface; it answers with the same byte.
        /// </summary>
        niRESET = 0x50,

        /// <summary>
        /// Leaves the flush state the interface may be in after it is opened.
        /// </summary>
        niFLUSH_CANCEL = 0x60
    }
}
