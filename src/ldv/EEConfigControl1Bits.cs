namespace ldv
{
    /// <summary>
    /// Bits of the configuration byte at <see cref="offsetof.CONFIG_CONTROL1"/>.
    /// </summary>
    public static class EEConfigControl1Bits
    {
        /// <summary>
        /// Set: network-management messages that change the node must be authenticated.
        /// </summary>
        public const int AuthenticationEnableBit = 0x08;
        public const int ClearAuthenticationEnableBit = 0xF7;
    }
}
