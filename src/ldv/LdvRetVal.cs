namespace ldv
{
    /// <summary>
    /// Return codes of the driver calls that the wrapper tells apart.
    /// </summary>
    public static class LdvRetVal
    {
        public const short LDV_OK = 0;
        public const short LDV_NOT_FOUND = 1;
        public const short LDV_ALREADY_OPEN = 2;
        public const short LDV_NO_MSG_AVAIL = 6;
    }
}
