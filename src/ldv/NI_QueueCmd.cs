namespace ldv
{
    /// <summary>
    /// NI commands that carry a message (high nibble of the NI header).
    /// </summary>
    public enum NI_QueueCmd : byte
    {
        /// <summary>
        /// A message to or from the network.
        /// </summary>
        niCOMM = 0x10,

        /// <summary>
        /// A network-management message to the network interface itself.
        /// </summary>
        niNETMGMT = 0x20
    }
}
