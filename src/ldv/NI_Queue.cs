namespace ldv
{
    /// <summary>
    /// Queues of the NI header's low nibble.
    /// </summary>
    public enum NI_Queue : byte
    {
        /// <summary>
        /// Transactions (acknowledged, repeated, request); their completion events come back on it.
        /// </summary>
        niTQ = 2,
        niTQ_P = 3,

        /// <summary>
        /// Unacknowledged messages.
        /// </summary>
        niNTQ = 4,
        niNTQ_P = 5,

        /// <summary>
        /// Responses: to the host's requests (uplink) and from the host (downlink).
        /// </summary>
        niRESPONSE = 6,

        /// <summary>
        /// Messages from other nodes to the host.
        /// </summary>
        niINCOMING = 8
    }
}
