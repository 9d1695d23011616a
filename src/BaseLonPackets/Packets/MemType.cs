/*
 * Numbers memory regions from 1: MainIntROM is 1, MainMCU is 10.
 */
namespace BaseLonPackets.Packets
{
	public enum MemType
	{
		MainIntROM=1,
		MainIntRAM,
		MainExtROM,
		MainExtRAM,
		RfIntROM,
		RfIntRAM,
		RfExtROM,
		RfExtRAM,
		AdapterRAM,
		MainMCU
    }
}
