/*
 * Asks a node to recalculate its checksum, sending the one-byte mode as the payload of a REQUEST
 * packet.
 */
using BaseLonPackets.Transport;
using Core;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
  public class ChecksumRecalculate : BaseCommand,IRequest
  {
    public ChecksumRecalculate(IAddres addres, byte mode) : base(addres, false)
    {
      commandType = CommandType.SendPacket;
      typeService = ServiceType.REQUEST;
      messageCode = MessageCode.NM_checksum_recalc_request;
      data = new byte[1];
      data[0] = mode;
      // Node address 0 switches to Neuron-ID addressing, which needs 9 header bytes before the
      // data instead of 4, so the mode byte gives a 10-byte command rather than 5.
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
      // Any reply counts except an empty one, a lone 0x10 byte, one shorter than two bytes, or one
      // whose second byte is 0x0F.
      if ((reply == null) || (reply.Length == 0)) return false;
      if ((reply.Length == 1) && (reply[0] == 0x10)) return false;
      if ((reply.Length < 2) || (reply[1] == 0x0F)) return false;
      return true;
    }
  }
}
