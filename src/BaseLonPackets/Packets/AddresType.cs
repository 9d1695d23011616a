/*
 * Address forms a packet can be built with, numbered 1 to 4.
 */
namespace BaseLonPackets.Packets
{
    public enum AddresType
    {
        SubnetNode = 0x01,
        Tag = 0x02,
        BroadcastGroup = 0x03,
        NeuronID = 0x04
    }
}
