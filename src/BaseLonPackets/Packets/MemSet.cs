/*
 * Sends MemSet as a REQUEST with a six-byte payload: a big-endian offset of up to 21 bits carrying
 * two flag bits, a little-endian 16-bit size, and a mask byte.
 */
using Core;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
	public class MemSet: BaseCommand,IRequest
  {
    public MemSet(IAddres addres, int offset, short size, byte mask, bool authMode) : base(addres,authMode)
    {
      typeService = ServiceType.REQUEST;
      commandType = CommandType.SendPacket;
      messageCode = MessageCode.MemSet;
      data = new byte[6];
      // Byte 0 keeps offset bits 16-20 and ORs in flags 0x80 and 0x20, so offset 0x012345 gives A1
      // 23 45. The size is written low byte first, so 0x0102 gives 02 01.
      data[0] = (byte)((offset >> 16) & 0x1F);
      data[0] |= (0x80);
      data[0] |= (0x20);
      data[1] = (byte)((offset >> 8) & 0xFF);
      data[2] = (byte)(offset & 0xFF);
      data[3] = (byte)(size & 0xFF);
      data[4] = (byte)((size >> 8) & 0xFF);
      data[5] = mask;
      if (addres.NodeAddres == 0)
      {
        typeAddres = AddresType.NeuronID;
        command = new byte[data.Length + 9];
      }
      else
      {
        typeAddres = AddresType.SubnetNode;
        command = new byte[data.Length + 4];
      }
    }

		public bool IsReply(byte[] reply)
		{
			// Any reply is accepted unless it is empty or a single 0x10 byte.
			if ((reply == null) || (reply.Length == 0)) return false;
			if ((reply.Length == 1) && (reply[0] == 0x10)) return false;
			return true;
		}
  }
}
