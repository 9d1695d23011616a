/*
 * Builds a memory-write request with a five-byte header: mode, offset high byte, offset low byte,
 * size and form. size bytes of conf follow the header. It is addressed by Neuron ID when the node
 * address is zero and by subnet/node otherwise. IsReply accepts anything when there is no address.
 * Otherwise it rejects empty input, a lone 0x10, replies shorter than two bytes and response code
 * 0x0E.
 */
using System;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    /// <summary>
    /// Класс осуществляет запись в блок Config Data
    /// </summary>
    public class WriteMemory : BaseCommand, IRequest
    {
        public WriteMemory(Core.IAddres addres, byte mode, int offset, 
            byte form, byte[] conf, int size, bool authMode): base(addres, authMode)
        {
            commandType = CommandType.SendPacket;
            typeService = ServiceType.REQUEST;
            messageCode = MessageCode.NM_write_memory;
            data = new byte[5 + size];
            data[0] = mode;
            // The offset takes two bytes, high byte first: 0x1234 gives 0x12, 0x34, and bits above
            // 16 are dropped. size is cut to a byte in data[3] but sizes the array in full.
            data[1] = (byte)(offset >> 8);
            data[2] = (byte)(offset & 0xff);
            data[3] = (byte)(size);
            data[4] = form;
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
            Array.Copy(conf, 0, data, 5, size);
        }
         
        public bool IsReply(byte[] reply)
        {
            // Without an address, any reply, including null, is accepted.
            if (Addres != null)
            {
                // Проверить размер ответа
                if (reply == null || reply.Length == 0)
                    return false;

                if (reply.Length == 1 && reply[0] == 0x10)
                    return false;
                // Проверить код ответной команды
                if (reply.Length < 2 || reply[1] == 0x0E)
                    return false;
            }
            return true;
        }
    }
}
