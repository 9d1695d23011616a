namespace Core
{
    /// <summary>
    /// A LON device address: the logical address (domain ID of up to six bytes and its length,
    /// subnet, node), the Neuron ID and Program ID, the domain-table key and the host key.
    /// Node 0 means the device is addressed by its Neuron ID.
    /// </summary>
    public abstract class IAddres
    {
        /// <summary>
        /// Always six bytes; DomenLenght says how many of them count.
        /// </summary>
        protected byte[] domenID = new byte[6];
        protected int domenLenght;
        protected byte shortDomenAddres;
        protected byte segmentAddres;
        protected byte nodeAddres;
        protected byte[] nid;
        protected byte[] pid;
        protected byte[] key;
        protected byte[] cryptoKey;

        public byte[] DomenID
        {
            get { return domenID; }
        }

        public int DomenLenght
        {
            get { return domenLenght; }
            set { domenLenght = value; }
        }

        public byte ShortDomenAddres
        {
            get { return shortDomenAddres; }
        }

        public byte SegmentAddres
        {
            get { return segmentAddres; }
            set { segmentAddres = value; }
        }

        public byte NodeAddres
        {
            get { return nodeAddres; }
            set { nodeAddres = value; }
        }

        /// <summary>
        /// The 6-byte Neuron ID; the same storage as GetNID/SetNID.
        /// </summary>
        public byte[] Nid
        {
            get { return nid; }
            set { nid = value; }
        }

        /// <summary>
        /// The Program ID; the same storage as GetPID/SetPID.
        /// </summary>
        public byte[] Pid
        {
            get { return pid; }
            set { pid = value; }
        }

        /// <summary>
        /// The authentication key of the domain-table entry this address was read from.
        /// </summary>
        public byte[] Key
        {
            get { return key; }
        }

        public byte[] GetNID()
        {
            return nid;
        }

        public void SetNID(byte[] value)
        {
            nid = value;
        }

        public byte[] GetPID()
        {
            return pid;
        }

        public void SetPID(byte[] value)
        {
            pid = value;
        }

        /// <summary>
        /// The host-side key of the device; null means no encryption.
        /// </summary>
        public byte[] GetCryptoKey()
        {
            return cryptoKey;
        }

        public void SetCryptoKey(byte[] value)
        {
            cryptoKey = value;
        }

        public int GetNumber()
        {
            return nodeAddres;
        }

        public int GetSubnet()
        {
            return segmentAddres;
        }

        /// <summary>
        /// Same short domain, subnet and node.
        /// </summary>
        public bool IsEqual(IAddres other)
        {
            return other != null && shortDomenAddres == other.shortDomenAddres
                   && segmentAddres == other.segmentAddres && nodeAddres == other.nodeAddres;
        }

        public abstract string Type();

        public override string ToString()
        {
            return string.Format("{0} {1}.{2}.{3}", Type(), shortDomenAddres, segmentAddres, nodeAddres);
        }
    }
}
