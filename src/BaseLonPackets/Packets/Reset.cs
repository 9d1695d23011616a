/*
 * Builds a reset in two forms. The local form sends SetConfigParams with a fixed three-byte block.
 * The addressed form sends a Reset request with no payload. IsReply accepts a reply only when the
 * high bit of its first byte is set and its second byte equals the message code.
 */
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    /// <summary>
    /// Сброс
    /// </summary>
    public class Reset : BaseCommand, IRequest
    {
        // Конструктор указывает: сетевой адрес устройств не задан
        public Reset()
            : base(null, false)
        {
            commandType = CommandType.SetConfigParams;
            command = new byte[] { 0x01, 0x1A, 0x03 };
        }

        public Reset(Core.IAddres addres, bool authMode)
            : base(addres, authMode)
        {
            commandType = CommandType.SendPacket;
            messageCode = MessageCode.Reset;
            typeService = ServiceType.REQUEST;
            // With no data payload, the command is header only: nine bytes for ID addressing and
            // four for subnet/node.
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

        public bool IsReply(byte[] reply)
        {
            // Проверить размер ответа
            if (reply == null || reply.Length == 0)
                return false;

            // A lone 0x10 byte is rejected before the response code is compared with messageCode.
            if (reply.Length == 1 && reply[0] == 0x10)
                return false;
            // Проверить код ответной команды
            if ((reply[0] & 0x80) == 0 || reply.Length < 2 || reply[1] != (byte)messageCode)
                return false;

            return true;
        }
    }
}
