/*
 * Four service kinds, numbered 0 to 3 in declaration order.
 */
namespace BaseLonPackets
{
    public enum ServiceType
    {
        ACKN = 0,
        UNACKD_RPT,
        UNACKD,
        REQUEST
    }
}
