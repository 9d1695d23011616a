/*
 * Builds a status query sent as a SendPacket request with no payload, addressed by Neuron ID when
 * the node address is zero and by subnet/node otherwise. IsReply accepts any non-empty reply
 * except a lone 0x10 byte and does not check the response code.
 */
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class QueryStatus : BaseCommand, Core.Commands.Adapters.IRequest
    {
        public QueryStatus(Core.IAddres addres, bool authMode)
            : base(addres, authMode)
        {
            commandType = CommandType.SendPacket;
            typeService = ServiceType.REQUEST;
            messageCode = MessageCode.NM_query_status;
            data = new byte[0];
            // With empty data, the command is only the header: nine bytes for ID addressing or
            // four for subnet/node.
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
            if (reply == null || reply.Length == 0)
                return false;

            if (reply.Length == 1 && reply[0] == 0x10)
                return false;

            return true;
        }
    }
}
