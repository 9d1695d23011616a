namespace ldv
{
    /// <summary>
    /// LonTalk service type (bits 5-6 of the first message-header byte).
    /// </summary>
    public enum ServiceType : byte
    {
        ACKD = 0,
        UNACKD_RPT = 1,
        UNACKD = 2,
        REQUEST = 3
    }
}
