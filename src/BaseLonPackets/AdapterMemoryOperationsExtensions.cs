/*
 * Maps each AdapterMemoryOperations value to the MemType of the same memory area. Read and Write
 * use it when building packets. The RF names change only in case, for example RFIntRAM becomes
 * MemType.RfIntRAM.
 */
using System;
using BaseLonPackets.Packets;
using Core;

namespace BaseLonPackets
{
	public static class AdapterMemoryOperationsExtensions
	{
		public static MemType ToMemType(
			this AdapterMemoryOperations adapterMemoryOperation)
		{
			switch (adapterMemoryOperation)
			{
				case AdapterMemoryOperations.MainIntRAM:
					return MemType.MainIntRAM;
				case AdapterMemoryOperations.MainIntROM:
					return MemType.MainIntROM;
				case AdapterMemoryOperations.MainExtRAM:
					return MemType.MainExtRAM;
				case AdapterMemoryOperations.MainExtROM:
					return MemType.MainExtROM;
				case AdapterMemoryOperations.RFIntRAM:
					return MemType.RfIntRAM;
				case AdapterMemoryOperations.RFIntROM:
					return MemType.RfIntROM;
				case AdapterMemoryOperations.RFExtRAM:
					return MemType.RfExtRAM;
				case AdapterMemoryOperations.RFExtROM:
					return MemType.RfExtROM;
				case AdapterMemoryOperations.AdapterRAM:
					return MemType.AdapterRAM;
				case AdapterMemoryOperations.MainMCU:
					return MemType.MainMCU;
				// A value with no case here, such as a cast integer, throws instead of falling
				// back to a default memory type.
				default:
					throw new ArgumentOutOfRangeException("adapterMemoryOperation", adapterMemoryOperation, null);
			}
		}
	}
}
