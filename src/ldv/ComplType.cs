namespace ldv
{
    /// <summary>
    /// Completion code of a transaction (bits 4-5 of the second message-header byte).
    /// </summary>
    public enum ComplType : byte
    {
        MSG_NOT_COMPL = 0,
        MSG_SUCCEEDS = 1,
        MSG_FAILS = 2
    }
}
