/*
 * Builds a memory write in two forms. The local form is a WriteMem command: offset high byte,
 * offset low byte, then size bytes of payload. The addressed form is a SendPacket Write request
 * whose data holds three address bytes, encoded as in Read but with no count byte, followed by the
 * payload. IsReply checks that reply bytes 5–7 echo the command bytes starting at dataOffset,
 * which are the three address bytes. It then requires the low bit of reply[8] to be clear.
 */
using System;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class Write : BaseCommand, IRequest
    {
        public Write(byte[] arr, int size, int offset, MemType type)
            : base(null, false)
        {
            commandType = CommandType.WriteMem;
            // The array is two offset bytes plus size; Array.Copy throws if arr holds fewer than
            // size bytes.
            command = new byte[size + 2];
            
            command[1] = (byte)((offset) & 0xff);
            command[0] = (byte)((offset >> 8) & 0xff);
            Array.Copy(arr, 0, command, 2, size);
        }
        public Write(Core.IAddres addres, byte[] arr, int size, int offset, MemType type, bool  authMode)
            : base(addres, authMode)
        {
           
            commandType = CommandType.SendPacket;
            typeService = ServiceType.REQUEST;
            messageCode = MessageCode.Write;
            data = new byte[size + 3];

            // The first byte carries offset bits 16–20 plus the memory-type flags 0x80, 0x40 and
            // 0x20, the same as Read. The payload starts at data[3] because no count byte follows.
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

                case MemType.RfIntRAM:
                    data[0] |= 0x40;
                    break;
                case MemType.RfIntROM:
                    data[0] |= 0x40;
                    data[0] |= 0x80;
                    break;

                case MemType.RfExtRAM:
                    data[0] |= 0x40;
                    data[0] |= 0x20;
                    break;
                case MemType.RfExtROM:
                    data[0] |= 0x40;
                    data[0] |= 0x80;
                    data[0] |= 0x20;
                    break;
            }

            data[1] = (byte)((offset >> 8) & 0xff);
            data[2] = (byte)(offset & 0xff);
            Array.Copy(arr, 0, data, 3, size);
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

            if (reply.Length == 1 && reply[0] == 0x10)
                return false;
            
            // Проверить адрес (контрольная информация)
            for (int i = 0; i < 3; i++)
            {
                // Both lengths are tested before each comparison, so a short reply or command
                // returns false instead of throwing.
                if (reply.Length <= i + 5)
                    return false;
                if (command.Length <= i + dataOffset)
                    return false;
                if (reply[i + 5] != command[i + dataOffset])
                    return false;
            }
            // Младший бит в байте статуса должен быть ноль
            if ((reply.Length < 9) || ((reply[8] & 0x01) > 0))
                return false;

            // This point is reached only when the echo matched and the low bit of reply[8] is
            // clear; 0x02 passes and 0x03 fails.
            return true;
        }
    }
}
