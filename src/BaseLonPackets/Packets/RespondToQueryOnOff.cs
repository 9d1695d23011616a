/*
 * Builds a packet that turns query-ID response on or off, with one data byte: 1 for on, 0 for off.
 * It does not implement IRequest. The service type depends on both the addressing and the flag.
 */
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class RespondToQueryOnOff : BaseCommand
    {
        public RespondToQueryOnOff(Core.IAddres addres, bool on, bool authMode)
            : base(addres, authMode)
        {
            commandType = CommandType.SendPacket;
            messageCode = MessageCode.NM_respond_to_query_id;
            data = new byte[1];
            if(on)                
                data[0] = 1;
            else
                data[0] = 0;

            if (addres.NodeAddres == 0)
            {
                typeAddres = AddresType.NeuronID;
                // With ID addressing, on is sent as repeated unacknowledged and off as a request.
                // Subnet/node addressing always uses acknowledged service.
                if (on)
                {
                    typeService = ServiceType.UNACKD_RPT;
                }
                else
                {
                    typeService = ServiceType.REQUEST;
                }

                command = new byte[data.Length + 9];
            }
            else
            {
                typeAddres = AddresType.SubnetNode;
                typeService = ServiceType.ACKN;
                command = new byte[data.Length + 4];
            }           
        }
    }
}
