namespace ldv
{
    /// <summary>
    /// Offsets into a node's configuration block.
    /// </summary>
    public static class offsetof
    {
        /// <summary>
        /// The byte that holds the authentication enable bit.
        /// </summary>
        public const int CONFIG_CONTROL1 = 24;
    }
}
