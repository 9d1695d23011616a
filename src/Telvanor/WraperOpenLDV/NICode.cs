namespace Telvanor.WraperOpenLDV
{
    /// <summary>
    /// Results of the network-interface calls.
    /// </summary>
    public enum NICode
    {
        NiOK = 0,
        NiFAILED,
        NiFAILED_OPEN,
        NiFAILED_LDV_WRITE,

        /// <summary>
        /// No completion event came for the transaction in time.
        /// </summary>
        NiTIMEOUT,

        /// <summary>
        /// The driver had no message to read.
        /// </summary>
        NiNO_MESSAGE,

        /// <summary>
        /// A message was read and handed to the dispatch, not to a waiting caller.
        /// </summary>
        NI_800 = 0x800
    }
}
