/*
 * Builds an ID query whose single data byte is a selection value, always SELECTED here. It is
 * addressed by Neuron ID when the node address is zero and by subnet/node otherwise. IsReply
 * requires the high bit of the first byte and response code 0x21, then calls CheckAddres. For ID
 * addressing, CheckAddres compares the target ID stored in command with the ID echoed in the
 * reply, so a device other than the addressed one is rejected. GetReplyAddres repeats the same
 * checks and then copies the segment, node, six ID bytes and eight following bytes into a new
 * ComAddress.
 */
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    /// <summary>
    /// Selection values written as the query's only data byte; the constructor below always uses
    /// SELECTED.
    /// </summary>
    public enum EQueryIdSelection
    {
        UNCONFIGURED        = 0,
        SELECTED            = 1,
        SELECTED_UNCONFIGURED = 2
    }

    public class QueryToSelected : BaseCommand, IRequest
    {
        
        public QueryToSelected(Core.IAddres addres, bool authMode )
            : base(addres, authMode)
        {
            commandType = CommandType.SendPacket;
            messageCode = MessageCode.NM_query_id;

            data = new byte[1];

            data[0] = (byte)EQueryIdSelection.SELECTED; 

            if (addres.NodeAddres == 0)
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
        }

        /// <summary>
        /// Определяет, соответствует ли абонент выбранным.
        /// В процессе рассылки нескольким абонентам отвечает только соответствующий выбранным адресу.
        /// </summary>
        /// <param name="reply">Байты ответного пакета</param>
        /// <returns>true - в процессе опроса нескольких устройств ответило выбранное нами</returns>
        public bool IsReply(byte[] reply)
        {
            
            // Empty input and a lone 0x10 byte are rejected before the response code and address
            // are examined.
            if (reply == null || reply.Length == 0)
                return false;

            if (reply.Length == 1 && reply[0] == 0x10)
                return false;
            // Проверить код ответной команды
            if ((reply[0] & 0x80)== 0 || reply.Length < 2 || reply[1] != 0x21)
                return false;

            // Проверим адресную часть, чтоб не ответил тот, кто не выбран
            return CheckAddres(reply);
        }

        public Core.IAddres GetReplyAddres(byte[] reply)
        {
            // The parse reads up to reply index 18: five leading bytes plus six ID bytes plus
            // eight further bytes is 19.
            if (reply == null || reply.Length < 19)
                return null;
            // Проверить код ответной команды
            if ((reply[0] & 0x80) == 0 || reply[1] != 0x21)
                return null;

            // An ID-addressed reply whose echoed ID differs from the requested one yields null
            // instead of an address.
            if (!CheckAddres(reply))
                return null;

            // Reply layout: segment at 3, node at 4, 6 ID bytes from 5, then 8 more bytes from 11.
            Core.IAddres addres = new BaseAdapter.Address.ComAddress();
            byte[] niddata = new byte[6];
            byte[] piddata = new byte[8];
            // The SubnetNode and NeuronID branches parse identically. Tag and BroadcastGroup
            // return the new address without reading the reply, and any other type gives null.
            switch (typeAddres)
            {
                case AddresType.SubnetNode:
                    {
                        addres.SegmentAddres = reply[3];
                        addres.NodeAddres = reply[3 + 1];
                        for (int i = 0; i < 6; i++)
                            niddata[i] = reply[i + 5];
                        addres.SetNID(niddata);
                        for (int i = 0; i < 8; i++)
                            piddata[i] = reply[i + 5 + 6];
                        addres.SetPID(piddata);
                        return addres;
                    }
                case AddresType.NeuronID:
                    {
                        addres.SegmentAddres = reply[3];
                        addres.NodeAddres = reply[3 + 1];
                        for (int i = 0; i < 6; i++)
                            niddata[i] = reply[i + 5];
                        addres.SetNID(niddata);
                        for (int i = 0; i < 8; i++)
                            piddata[i] = reply[i + 5 + 6];
                        addres.SetPID(piddata);
                        return addres;
                    }
                case AddresType.Tag:
                case AddresType.BroadcastGroup:
                    return addres;
                default:
                    return null;
            }
        }

        /// <summary>
        /// For ID addressing, compares command bytes 3–8 with reply bytes 5–10. Command bytes 3–8
        /// hold the target ID in an ID-addressed header, as SetNodeMode's SetAddres lays it out.
        /// Subnet/node, tag and broadcast pass without a check, and an unknown type fails.
        /// </summary>
        private bool CheckAddres(byte[] arr)
        {
            switch (typeAddres)
            {
                case AddresType.NeuronID:
                    for (int i = 0; i < 6; i++)
                        if(command[i + 3] != arr[i + 5])
                            return false;
                    return true;
                case AddresType.SubnetNode:
                case AddresType.Tag:
                case AddresType.BroadcastGroup:
                    return true;
                default:
                    return false;
            }
        }
    }
}
