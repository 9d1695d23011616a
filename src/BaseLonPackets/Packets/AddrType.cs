/*
 * Numeric address-kind codes; the implicit and local kinds sit apart at 0x7e and 0x7f.
 */
namespace BaseLonPackets.Packets
{
    public enum AddrType
    {
        NI_UNASSIGNED = 0,
        NI_SUBNET_NODE,
        NI_NEURON_ID,
        NI_BROADCAST,
        NI_IMPLICIT = 0x7e,
        NI_LOCAL = 0x7f

    }
}
