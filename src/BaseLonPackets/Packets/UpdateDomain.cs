/*
 * Builds a domain-table update carrying a domain ID, segment, node, domain length and 6-byte key.
 * It is sent either as a 15-byte local command or as a 16-byte network payload that begins with
 * the table index. In both forms the node byte gets its top bit set, and the key field defaults to
 * 0xFF bytes when no key is given. IsReply expects reply code 0x23 with the top bit of the first
 * byte set.
 */
using System;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class UpdateDomain : BaseServiceCommand, IRequest
    {
        
        public UpdateDomain(byte index, Core.IAddres newAddres, byte[] key):base(null, CommandType.UpdateDomain, false)
        {
            messageCode = MessageCode.NM_update_domain;
            command = new byte[15];
                               
            // Local layout: 6 domain ID bytes, segment, node with top bit set, length byte, then 6
            // key bytes.
            Array.Copy(newAddres.DomenID, command, 6);

            command[6] = newAddres.SegmentAddres;
            // The top bit of the node byte is always set.
            command[7] = (byte)(newAddres.NodeAddres | 0x80);
            command[8] = (byte)newAddres.DomenLenght;
            // The local form folds the index into the top bit of the length byte. Length 6 gives
            // 0x06 with index 0, and 0x86 with any index above 0.
            if (index > 0)
                command[8] |= 0x80;

            for (int i = 0; i < 6; i++)
            {
                // With no key given the key field stays 0xFF in every byte.
                command[9 + i] = 255 & 0xff;
            }
            if (key != null)
                Array.Copy(key, 0, command, 9, 6);            
        }

        /// <summary>
        /// Authentication is turned on exactly when a key is supplied.
        /// </summary>
        public UpdateDomain(Core.IAddres destinationAddres, byte index, Core.IAddres newAddres, byte[] key)
            : base(destinationAddres, CommandType.SendPacket, key != null)
        {
            data = new byte[16];
            messageCode = MessageCode.NM_update_domain;
            if (destinationAddres.NodeAddres == 0)
            {
                typeAddres = AddresType.NeuronID;
                typeService = ServiceType.REQUEST;
                command = new byte[data.Length + 9];
            }
            else
            {
                typeAddres = AddresType.SubnetNode;
                typeService = ServiceType.REQUEST;
                command = new byte[data.Length + 4];
            }
            
            data[0] = index;
            Array.Copy(newAddres.DomenID, 0, data, 1, 6);
            data[7] = newAddres.SegmentAddres;
            data[8] = newAddres.NodeAddres;
            data[8] |= 0x80;
            // Here the index travels in data[0], so the length byte is sent unchanged.
            data[9] = (byte)newAddres.DomenLenght;
            for (int i = 0; i < 6; i++)
            {
                data[10 + i] = 0xff;
            }
            // Exactly 6 key bytes are copied, so a key shorter than 6 throws and extra bytes are
            // ignored.
            if (key != null)
                Array.Copy(key, 0, data, 10, 6);
        }

        public bool IsReply(byte[] reply)
        {
            // Проверить размер ответа
            if (reply == null || reply.Length == 0)
                return false;

            if (reply.Length == 1 && reply[0] == 0x10)
                return false;
            // Проверить код ответной команды
            if ((reply[0] & 0x80) == 0 || reply.Length < 2 || reply[1] != 0x23)
                return false;

            return true;
        }
    }
}
