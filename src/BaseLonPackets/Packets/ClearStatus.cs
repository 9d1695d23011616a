/*
 * Clear-status request in two forms. Without arguments it is a local ClearStatus command with an
 * empty body and no address. With an address it sends NM_clear_status to the node as a REQUEST
 * with no payload.
 */
using Core;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
  public class ClearStatus : BaseServiceCommand,IRequest
  {
    public ClearStatus() : base(null, CommandType.ClearStatus, false)
    {
      command = new byte[0];
    }

    public ClearStatus(IAddres addres, bool authMode) : base(addres,CommandType.SendPacket, authMode)
    {
      typeService = ServiceType.REQUEST;
      messageCode = MessageCode.NM_clear_status;
      data = new byte[0];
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

    public bool IsReply(byte[] arr)
    {
			// Without an address any reply matches. Otherwise byte 0 must have bit 7 set and byte
			// 1 must be 0x33.
			if (Addres == null) return true;
			// Проверить код ответной команды
			return (arr != null) && (arr.Length > 1) && ((arr[0] & 0x80) != 0) && (arr[1] == 0x33);
		}
  }
}
