namespace ldv
{
    /// <summary>
    /// Values of bits 4-5 of the second message-header byte that the dispatch passes over. In
    /// the public header layout these bits are the completion code, so these are completion
    /// events (1 succeeded, 2 failed).
    /// </summary>
    public static class LDVAddressModeType
    {
        public const int LDVAdrmMulticlist = (int)ComplType.MSG_SUCCEEDS;
        public const int LDVAdrmFrequence = (int)ComplType.MSG_FAILS;
    }
}
