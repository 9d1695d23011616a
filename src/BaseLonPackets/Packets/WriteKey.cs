/*
 * Writes key bytes to the same fixed two-byte memory address that ReadKey reads. It is sent either
 * as a local memory write or as a network write-memory packet, and both forms pass authentication
 * off to the base class. IsReply inspects replies only for the addressed form.
 */
using System;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class WriteKey : BaseCommand, IRequest
    {
        public WriteKey(byte[] key): base(null, false)
        {
            
            commandType = CommandType.WriteMem;
            // Writes the key to the same local address that ReadKey reads.
            command = new byte[key.Length + 2];
            command[0] = 0x4F;
            command[1] = 0xE0;
            Array.Copy(key, 0, command, 2, key.Length);
        }

        public WriteKey(Core.IAddres addres, byte[] key)
            : base(addres, false)
        {           
            commandType = CommandType.SendPacket;
            typeService = ServiceType.REQUEST;
            messageCode = MessageCode.NM_write_memory;
            // Network payload: bytes 0 and 4 are 0, bytes 1 and 2 hold the address high byte
            // first, byte 3 holds the key length, and the key follows.
            data = new byte[key.Length + 5];
            data[0] = 0x00;
            data[1] = 0x4F;
            data[2] = 0xE0;
            // The length is cast to a byte, so a key longer than 255 bytes sends a wrapped count.
            data[3] = (byte)key.Length;            
            data[4] = 0x00;

            // When PID byte 0 is 0x91 and byte 5 is 0xDA, PID bytes 3 and 4 replace the fixed
            // address.
            byte[] pid = addres.GetPID();
            // Если устройство "учебное"
            if (pid[0] == 0x91 && pid[5] == 0xDA)
            {
                data[1] = pid[3];
                data[2] = pid[4];
            }

            Array.Copy(key, 0, data, 5, key.Length);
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
            if (Addres != null)
            {
                // Проверить размер ответа
                if (reply == null || reply.Length == 0)
                    return false;

                if (reply.Length == 1 && reply[0] == 0x10)
                    return false;
            }
            // A local write accepts any reply, even null.
            return true;
        }
    }
}
