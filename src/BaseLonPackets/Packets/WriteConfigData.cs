/*
 * Builds a configuration write in two forms. The local form sends conf unchanged as an
 * UpdateConfigData command. The addressed form is a SendPacket memory-write request with a
 * five-byte header followed by conf, addressed by Neuron ID when the node address is zero and by
 * subnet/node otherwise. IsReply accepts any non-empty reply except a lone 0x10 byte.
 */
using System;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class WriteConfigData : BaseCommand, IRequest
    {
        /// <summary>
        /// Запись через набор адресных команд - направленный адрес (ICS LNS)
        /// </summary>
        /// <param name="conf">Данные для записи</param>
        /// <param name="authMode">Флаг аутентификации</param>
        public WriteConfigData(byte[] conf, bool authMode)
            : base(null, authMode)
        {
            
            commandType = CommandType.UpdateConfigData;
            command = new byte[conf.Length];
            // conf is copied into a new array, so later changes to the caller's array do not
            // affect the command.
            Array.Copy(conf, command, conf.Length);
        }

        /// <summary>
        /// Запись через направленный блок адресов
        /// </summary>
        /// <param name="addres">Физический адрес</param>
        /// <param name="offset">Смещение</param>
        /// <param name="conf">Данные</param>
        /// <param name="authMode">Флаг аутентификации</param>
        public WriteConfigData(Core.IAddres addres, int offset, byte[] conf, bool authMode)
            : base(addres, authMode)
        {
            commandType = CommandType.SendPacket;
            typeService = ServiceType.REQUEST;
            messageCode = MessageCode.NM_write_memory;
            // The header is fixed 0x02 and 0x00, then offset, length, then fixed 0x04. Offset and
            // length are each cut to one byte, so offset 0x123 is sent as 0x23 and a 300-byte conf
            // as 44.
            data = new byte[5 + conf.Length];
            data[0] = 0x02;
            data[1] = 0x00;
            data[2] = (byte)offset;
            data[3] = (byte)(conf.Length);
            data[4] = 0x04;            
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
            // The payload is copied after command is sized; sizing uses only data.Length, so the
            // order does not change the result.
            Array.Copy(conf, 0, data, 5, conf.Length);
        }

        public bool IsReply(byte[] reply)
        {
            // Проверить размер ответа
            if (reply == null || reply.Length == 0)
                return false;

            if (reply.Length == 1 && reply[0] == 0x10)
                return false;
           
            // The response code is not checked; any other non-empty reply counts as the answer.
            return true;
        }
    }
}
