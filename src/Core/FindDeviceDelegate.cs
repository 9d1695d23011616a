namespace Core
{
    /// <summary>
    /// A device announced itself: its Neuron ID as "XX:XX:XX:XX:XX:XX", the six Neuron ID bytes and
    /// the eight program ID bytes.
    /// </summary>
    public delegate void FindDeviceDelegate(string nid, byte[] neuronId, byte[] programId);
}
