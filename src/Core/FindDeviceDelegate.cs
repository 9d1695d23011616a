namespace Core
{
    /// <summary>
    /// A device announced itself: its ID as "XX:XX:XX:XX:XX:XX", the six ID bytes and the
    /// announcement's further bytes.
    /// </summary>
    public delegate void FindDeviceDelegate(string nid, byte[] domainId, byte[] subnetNode);
}
