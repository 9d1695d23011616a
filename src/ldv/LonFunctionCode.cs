namespace ldv
{
    /// <summary>
    /// Network-management request codes that reach the host. QUERY_BINDING, READ_SI and
    /// RECALC_SI have no public code; they take free codes of the network-management range.
    /// </summary>
    public static class LonFunctionCode
    {
        public const int QUERY_ID_STRING = 0x61;
        public const int QUERY_SET_ADDRESS = 0x67;
        public const int QUERY_NV_CONFIG = 0x68;
        public const int UPDATE_NV_CONFIG = 0x6B;
        public const int SET_NODE_MODE = 0x6C;
        public const int READ_MEMORY = 0x6D;
        public const int WRITE_MEMORY = 0x6E;
        public const int CHECKSUM_RECALCULATE = 0x6F;
        public const int WINK = 0x70;
        public const int QUERY_SI = 0x72;
        public const int QUERY_BINDING = 0x74;
        public const int READ_SI = 0x75;
        public const int RECALC_SI = 0x76;
        public const int QUERY_SERVICE_PIN = 0x7F;
    }
}
