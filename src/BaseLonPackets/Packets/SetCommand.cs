/*
 * Wraps an arbitrary network command code and its payload into a packet. The code and the
 * destination node decide the addressing mode, the header size and the service type. IsReply then
 * accepts a reply only if its first byte has the top bit set and its second byte equals the same
 * code.
 */
using System;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class SetCommand : BaseCommand, IRequest
    {
        
        public SetCommand(Core.IAddres addres, byte cmd, byte[] arr, bool authMode)
            : base(addres, authMode)
        {
            commandType = CommandType.SendPacket;

            // Kept so the reply code can be compared with it.
            this.cmd = cmd;

            // The payload is copied into a new array, so later changes to arr do not alter the
            // packet.
            data = new byte[arr.Length];
            Array.Copy(arr, data, arr.Length);
            
            // Групповая команда
            if(cmd == 0x03)
            {
                typeAddres = AddresType.BroadcastGroup;
                command = new byte[data.Length + 4];
            }
            else
            {
                // For every code except 0x03, the destination node picks the header. Node 0 means
                // the 6-byte ID and a 9-byte header; any other node gets a 4-byte header.
                if (addres.NodeAddres == 0)
                {
                    typeAddres = AddresType.NeuronID;
                    command = new byte[data.Length + 9];
                }
                else if(addres.NodeAddres == 0x01)
                {
                    // Node 1 with code 0x20, 0x23, 0x24, 0x25, 0x2D or 0x2E is sent as a
                    // broadcast-group packet. Node 1 with any other code stays plain subnet/node.
                    switch (cmd)
                    {
                        case 0x20:
                        case 0x23:
                        case 0x24:
                        case 0x25:
                        case 0x2d:
                        case 0x2e:
                            typeAddres = AddresType.BroadcastGroup;
                            command = new byte[data.Length + 4];
                            break;
                        default:
                            typeAddres = AddresType.SubnetNode;
                            command = new byte[data.Length + 4];
                            break;
                    }
                }
                else
                {
                    typeAddres = AddresType.SubnetNode;
                    command = new byte[data.Length + 4];
                }
            }

            // Parses the decimal text of the code as an enum member; a code with no matching
            // member throws.
            messageCode = (MessageCode)Enum.Parse(typeof(MessageCode), cmd.ToString());
            // Codes in this list wait for a reply; all others are sent acknowledged only.
            if ((cmd & 0xF0) == 0x60 || (cmd & 0xF0) == 0x70 ||               //==================
                cmd == 0x15 || cmd == 0x11 ||                                //ListenOnOff Update_Group
                cmd == 0x20 || cmd == 0x21 || cmd == 0x22 || cmd == 0x23||   //==================
                cmd == 0x02 || cmd == 0x03 || cmd == 0x0c || cmd == 0x1f ||     //Echo Request Wink Unbind QueryStatus
                cmd == 0x2f || cmd == 0x0b || cmd == 0x0a || cmd == 0x09 || cmd == 0x08)
            {
                // For example, 0x65 matches the 0x60 row and 0x1F is listed, so both wait for a
                // reply. 0x10 matches nothing and falls through to ACKN.
                typeService = ServiceType.REQUEST;
            }
            else
                typeService = ServiceType.ACKN;
        }

        public bool IsReply(byte[] reply)
        {
            // Проверить размер ответа
            if (reply == null || reply.Length == 0)
                return false;

            if (reply.Length == 0 || (reply.Length == 1 && reply[0] == 0x10))
                return false;
            // Проверить код ответной команды
            if ((reply[0] & 0x80) == 0 || reply.Length < 2 || reply[1] != cmd)
                return false;

            return true;
        }
    }
}
