namespace Core
{
    /// <summary>
    /// A LON logical address, or a domain-table entry with its key.
    /// </summary>
    public class LonAddress : IAddres
    {
        /// <summary>
        /// Up to six domain bytes are copied; the length is kept as given.
        /// </summary>
        public LonAddress(byte[] domain, int len, int subnet, int node)
        {
            for (int i = 0; i < domain.Length && i < domenID.Length; i++)
                domenID[i] = domain[i];
            domenLenght = len;
            shortDomenAddres = domenID[0];
            segmentAddres = (byte)subnet;
            nodeAddres = (byte)node;
        }

        public LonAddress(byte[] domain, int len, int subnet, int node, byte[] key)
            : this(domain, len, subnet, node)
        {
            this.key = key;
        }

        /// <summary>
        /// A one-byte ("short") domain.
        /// </summary>
        public LonAddress(byte shortDomain, byte subnet, byte node)
        {
            domenID[0] = shortDomain;
            domenLenght = 1;
            shortDomenAddres = shortDomain;
            segmentAddres = subnet;
            nodeAddres = node;
        }

        public override string Type()
        {
            return "Lon";
        }
    }
}
