/*
 * Reads a fixed 21-byte block. The local form is a ReadMem command. The addressed form is a
 * configuration query request with data 1, 0, 0, 21, addressed by Neuron ID when the node address
 * is zero and by subnet/node otherwise. A local reply must be exactly 21 bytes. An addressed reply
 * only has to be non-empty and not a lone 0x10 byte.
 */
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class ReadNid : BaseCommand, IRequest
    {
        /// <summary>
        /// Byte count used by both forms; a local reply must match it exactly.
        /// </summary>
        private const byte size = 21;
        public ReadNid()
            : base(null, false)
        {
            // Представить начальный адрес области памяти 
            commandType = CommandType.ReadMem;
            command = new byte[3];
            // The layout matches Read's local command: offset 0xF000 as high byte 0xF0 and low
            // byte 0, then the count.
            command[0] = 0xF0;
            command[1] = 0;
            command[2] = size;

        }
        public ReadNid(Core.IAddres addres, bool authMode)
            : base(addres, authMode)
        {
            commandType = CommandType.SendPacket;
            typeService = ServiceType.REQUEST;
            messageCode = MessageCode.NM_query_cnfg;
            data = new byte[4];
            data[0] = 1;
            data[1] = 0;
            data[2] = 0;
            data[3] = size;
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
            if (Addres == null)
            {
                if (reply == null || reply.Length != size)
                    return false;
            }
            else
            {

                // Проверить размер ответа
                if (reply == null || reply.Length == 0)
                    return false;

                if (reply.Length == 1 && reply[0] == 0x10)
                    return false;
            }

            return true;
        }
    }
}
