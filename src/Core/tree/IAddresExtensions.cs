namespace Core.tree
{
    /// <summary>
    /// Copies of addresses.
    /// </summary>
    public static class IAddresExtensions
    {
        /// <summary>
        /// A separate copy of the address, so that changing the copy leaves the original as it is.
        /// </summary>
        public static IAddres ToIAddres(this IAddres a)
        {
            var copy = new LonAddress(a.DomenID, a.DomenLenght, a.SegmentAddres, a.NodeAddres, (byte[])a.Key?.Clone());
            copy.Nid = (byte[])a.Nid?.Clone();
            copy.Pid = (byte[])a.Pid?.Clone();
            copy.SetCryptoKey((byte[])a.GetCryptoKey()?.Clone());
            return copy;
        }
    }
}
