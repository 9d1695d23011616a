/*
 * Builds a local memory read of 32 bytes from a fixed two-byte address. It uses the same
 * three-byte layout as the local Read: address high byte, address low byte, byte count.
 */
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class ReadKey : BaseCommand, IRequest
    {
        private const byte size = 32;
        public ReadKey()
            : base(null, false)
        {
            // Представить начальный адрес области памяти 
            commandType = CommandType.ReadMem;
            command = new byte[3];
            command[0] = 0x4F;
            command[1] = 0xE0;
            command[2] = size;

        }

        public bool IsReply(byte[] reply)
        {
            // With no device address, the reply is the key itself. An addressed reply passes when
            // it is non-empty and is not the single 0x10 byte.
            if (Addres == null)
            {
                // A local key read must return exactly 32 bytes.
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
