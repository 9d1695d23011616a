namespace Core
{
    /// <summary>
    /// Transport-layer counters of an adapter; each status struct fills the fields from its own
    /// reply layout.
    /// </summary>
    public abstract class IRetrieveStatus
    {
        protected int transmissionErrors;
        protected int layer2Received;
        protected int layer3Transmitted;

        public int TransmissionErrors
        {
            get { return transmissionErrors; }
        }

        public int Layer2Received
        {
            get { return layer2Received; }
        }

        public int Layer3Transmitted
        {
            get { return layer3Transmitted; }
        }
    }
}
