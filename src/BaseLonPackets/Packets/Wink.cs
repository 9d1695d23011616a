/*
 * Builds an unacknowledged Wink packet with no payload. Its command is only the nine-byte ID
 * header when the node address is zero, or the four-byte subnet/node header otherwise. It does not
 * implement IRequest, so no reply is matched.
 */
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    /// <summary>
    /// Светомзыка... :))
    /// </summary>
    public class Wink : BaseCommand
    {
        public Wink(Core.IAddres addres, bool authMode)
            : base(addres, authMode)
        {
            commandType = CommandType.SendPacket;
            typeService = ServiceType.UNACKD;
            messageCode =  MessageCode.Wink;
            if (addres.NodeAddres == 0)
            {
                typeAddres = AddresType.NeuronID;
                command = new byte[9];
            }
            else
            {
                typeAddres = AddresType.SubnetNode;
                command = new byte[4];
            }
        }
    }
}
