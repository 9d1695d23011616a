namespace Core
{
    /// <summary>
    /// A reply from a device: who sent it and its payload.
    /// </summary>
    public class BaseMessage
    {
        protected IAddres address;
        protected byte[] data;
        protected int length;

        public IAddres Address
        {
            get { return address; }
            set { address = value; }
        }

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public int Length
        {
            get { return length; }
            set { length = value; }
        }
    }
}
