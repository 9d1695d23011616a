namespace ldv
{
    /// <summary>
    /// Values of the NI header's low nibble that the dispatch passes over. The unacknowledged
    /// request is the non-transaction queue; the lost application buffer has no queue of its own
    /// and takes the highest nibble value.
    /// </summary>
    public static class LDVPackType
    {
        public const int LDVPackTypeUnackReq = (int)NI_Queue.niNTQ;
        public const int LDVPackTypeApplBufLost = 0x0F;
    }
}
