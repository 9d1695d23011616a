/*
 * Builds a domain query in two forms. Without an address it is a local service command whose one
 * byte carries the index in its top bit. With an address it is a SendPacket request whose data
 * byte is the index, addressed by Neuron ID when the node address is zero and by subnet/node
 * otherwise. IsReply and GetOutParam both separate the two forms by whether Addres is null.
 * GetOutParam reads a 15-byte domain record into a LonAddress: six ID bytes, subnet, node, length
 * and six key bytes. It starts that record at offset 0 for a local reply and at offset 5 for an
 * addressed one.
 */
using System;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class QueryDomain : BaseServiceCommand, IRequest
    {
        /// <summary>
        /// Expected reply length, set only by the addressed constructor: 20 for ID addressing and 9
        /// for subnet/node. The local constructor leaves it at 0.
        /// </summary>
        private int replySize;
        public int ReplySize
        {
            get
            {
                return replySize;
            }
        }
        // Конструктор указывает: сетевой адрес устройств не задан
        public QueryDomain(byte index):base(null, CommandType.QueryDomain, false)
        {
            messageCode = MessageCode.NM_query_domain;
            command = new byte[1];
            // Only bit 0 of index survives the shift into the byte. Index 1 gives 0x80, and index
            // 0 or 2 gives 0, because 2 << 7 = 256 truncates to 0.
            command[0] |= (byte)(index << 7);
            
        }

        public QueryDomain(Core.IAddres addres, byte index, bool authMode) : base(addres, CommandType.SendPacket, authMode)
        {
            messageCode = MessageCode.NM_query_domain;
            data = new byte[1];
            data[0] = index;

            // A node address of zero selects Neuron ID addressing. Its header is nine bytes ahead
            // of the data instead of four, and a longer reply is expected.
            if (addres.NodeAddres == 0)
            {
                typeAddres = AddresType.NeuronID;
                typeService = ServiceType.REQUEST;
                command = new byte[data.Length + 9];
                replySize = 20;
            }
            else
            {
                typeAddres = AddresType.SubnetNode;
                typeService = ServiceType.REQUEST;
                command = new byte[data.Length + 4];
                replySize = 9;
            }
        }

        public bool IsReply(byte[] reply)
        {
            // A local query accepts any reply, null included, because this check comes before the
            // null test.
            if (Addres == null)
                return true;

            if (reply == null || reply.Length == 0)
                return false;

            if (reply.Length == 1 && reply[0] == 0x10)
                return false;
            // Проверить код ответной команды
            if ((reply[0] & 0x80) == 0 || reply.Length < 2 || reply[1] != 0x2A)
                return false;

            return true;
        }

        public Core.IAddres GetOutParam(byte[] reply)
        {
            // Every path reads 15 bytes starting at offset. The addressed path therefore needs at
            // least 20 bytes: five skipped bytes plus the 15-byte record.
            if (reply == null || reply.Length < 15)
                return null;

            int offset = 0;

            if (Addres != null)
            {
                if (reply.Length == 1 && reply[0] == 0x10)
                    return null;

                // Проверить код ответной команды
                if ((reply[0] & 0x80) == 0 || reply[1] != 0x2A || reply.Length < 20)
                    return null;
                // An addressed reply has five leading bytes before the domain record, while a
                // local reply starts with the record.
                offset = 5;
            }
            
            byte[] did = new byte[6];
            Array.Copy(reply, offset, did, 0, 6);

            
            int subnet = reply[6 + offset];
            // The node byte loses its top bit, so 0x85 yields node 5.
            int node = reply[7 + offset] & 0x7f;

            int length = reply[8 + offset];

            byte[] key = new byte[6];
            Array.Copy(reply, 9 + offset, key, 0, 6);

            
            return new Core.LonAddress(did, length, subnet, node, key);
        }
    }
}
