/*
 * Command codes given to the base command: a low group from 1 to 5 and a second group starting at
 * 0x10. The packet classes here use several of them.
 */
namespace BaseLonPackets.Packets
{
    public enum CommandType
    {
        ReadMem = 1,
        WriteMem = 2,
        SendPacket = 3,
        GetPacket = 4,
        SetConfigParams = 5,
        UpdateDomain = 0x10,
        QueryDomain = 0x11,               
        UpdateConfigData = 0x12,
        QueryConfigData = 0x13,
        RetrieveStatus = 0x14,
        ClearStatus = 0x15,
        UpdateAddress = 0x16
    }
}
