/*
 * Builds a memory read in two forms. The local form is a three-byte ReadMem command: offset high
 * byte, offset low byte, then size. The addressed form is a SendPacket Read request with four data
 * bytes: offset bits 16–20 with memory-type flags, the low 16 offset bits, and the count minus
 * one. The size field links construction to IsReply. A local reply must be exactly size bytes
 * long. An addressed reply must echo the three address bytes and the count.
 */
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class Read : BaseCommand, IRequest
    {
        /// <summary>
        /// Requested byte count. IsReply compares it with the local reply length or with the count
        /// echoed in an addressed reply.
        /// </summary>
        private readonly int size;
        public Read(int  size, int offset, MemType type)
            : base(null, false)
        {
            // Представить начальный адрес области памяти 
            commandType = CommandType.ReadMem;
            command = new byte[3];
            command[1] = (byte)((offset) & 0xff);
            command[0] = (byte)((offset >> 8) & 0xff);
            // The size is masked to seven bits in the local command, so 130 is sent as 2.
            command[2] = (byte)(size & 0x7f);
            this.size = size;
        }
        public Read(Core.IAddres addres, int size, int offset, MemType type, bool authMode)
            : base(addres, authMode)
        {
            typeService = ServiceType.REQUEST;
            // Представить начальный адрес области памяти и размер 
            commandType = CommandType.SendPacket;
            messageCode = MessageCode.Read;
            data = new byte[4];
            this.size  = size;
            
           
            // Offset bits 16–20 fill the low five bits of the first byte, and the memory type sets
            // 0x80, 0x40 and 0x20 in combination. Example: offset 0x012345 with MainExtRAM gives
            // 0x21, 0x23, 0x45. A type not listed adds no flag.
            data[0] = (byte)((offset >> 16) & 0x1F);
            switch (type)
            {
                case MemType.MainIntROM:
                    data[0] |= 0x80;
                    break;
                case MemType.MainExtRAM:
                    data[0] |= 0x20;
                    break;
                case MemType.MainExtROM:
                    data[0] |= 0x80;
                    data[0] |= 0x20;
                    break;
                case MemType.RfIntROM:
                    data[0] |= 0x80;
                    data[0] |= 0x40;
                    break;
                case MemType.RfIntRAM:
                    data[0] |= 0x40;
                    break;
                case MemType.RfExtROM:
                    data[0] |= 0x80;
                    data[0] |= 0x40;
                    data[0] |= 0x20;
                    break;
                case MemType.RfExtRAM:
                    data[0] |= 0x40;
                    data[0] |= 0x20;
                    break;
            }
      
            data[1] = (byte)((offset >> 8) & 0xff);
            data[2] = (byte)(offset & 0xff);
            // The count goes out minus one, so a 16-byte read sends 0x0F.
            data[3] = (byte)(size-1);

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
            // Проверить размер ответа
            if (reply == null || reply.Length == 0)
                return false;

            // A local read answers with the memory itself, size bytes.
            if (Addres == null)
                return reply.Length == size;

            if (reply.Length == 1 && reply[0] == 0x10)
                return false;
            // Проверить код ответной команды
            if ((reply[0] & 0x80) == 0 || reply.Length < 9 || reply[1] != 0x09)
                return false;
            // Проверить адрес (контрольная информация)
            int echoedSize;
            // Reply bytes 5–7 must repeat data bytes 0–2, and reply[8] plus one must equal size.
            // For a 16-byte read, reply[8] must be 0x0F.
            for (int i = 0; i < 3; i++)
            {
                if (data[i] != reply[i + 5])
                    return false;
            }
            echoedSize = reply[8] + 1;
            if (size != echoedSize)
                return false;

            return true;
        }
    }
}
