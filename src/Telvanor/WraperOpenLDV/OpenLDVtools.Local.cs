using System;
using ldv;
using Core;
using MessageCode = BaseLonPackets.Packets.MessageCode;

namespace Telvanor.WraperOpenLDV
{
    /// <summary>
    /// Transactions through the network interface, and the requests to the interface itself.
    /// </summary>
    public unsafe partial class OpenLDVtools
    {
        /// <summary>
        /// Read-memory modes: the read-only data (Neuron ID at 0, program ID at 13), the
        /// configuration block and the transceiver statistics.
        /// </summary>
        private const byte READ_ONLY_RELATIVE = 1;
        private const byte CONFIG_RELATIVE = 2;
        private const byte STATS_RELATIVE = 3;

        /// <summary>
        /// Sends the code and data to addr, or to the interface itself when addr is null, and
        /// returns the response (code first; empty for a service without responses), or null when
        /// the transaction fails or a request gets no response. source gets the responder's address.
        /// </summary>
        private byte[] Transact(SendAddrDtl* addr, ServiceType service, int code, byte[] data, bool authMode, RespAddrDtl* source = null)
        {
            // The message length (code and data) goes in as a signed byte.
            if (data.Length >= sbyte.MaxValue)
            {
                return null;
            }

            MsgData outData = default(MsgData);
            outData.code = (byte)code;
            for (int i = 0; i < data.Length; i++)
            {
                outData.data[i] = data[i];
            }

            ComplType completion;
            int responses;
            RespAddrDtl inAddr;
            MsgData inData;
            sbyte inLength;
            NICode result = m_oNi.NiSendMsgWait4Times(service, addr, &outData, (sbyte)(data.Length + 1), false, authMode, &completion,
                &responses, &inAddr, &inData, &inLength, (byte)OpenLDVni.REFID_ANY, authMode);

            if (result != NICode.NiOK)
            {
                return null;
            }
            if (service != ServiceType.REQUEST)
            {
                return new byte[0];
            }
            if (responses == 0 || inLength < 1)
            {
                return null;
            }

            byte[] reply = new byte[(byte)inLength];
            reply[0] = inData.code;
            for (int i = 1; i < reply.Length; i++)
            {
                reply[i] = inData.data[i - 1];
            }
            if (source != null)
            {
                *source = inAddr;
            }
            return reply;
        }

        /// <summary>
        /// A network-management request; returns the response's data (without the code) when the
        /// response is the success response to the code, else null.
        /// </summary>
        private byte[] Request(SendAddrDtl* addr, MessageCode code, byte[] data, bool authMode, RespAddrDtl* source = null)
        {
            byte[] reply = Transact(addr, ServiceType.REQUEST, (int)code, data, authMode, source);
            if (reply == null || !IsSuccessResponse((sbyte)code, (sbyte)reply[0]))
            {
                return null;
            }

            byte[] result = new byte[reply.Length - 1];
            Array.Copy(reply, 1, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// A network-management request to the interface itself.
        /// </summary>
        private byte[] RequestLocal(MessageCode code, byte[] data, bool authMode)
        {
            return Request((SendAddrDtl*)null, code, data, authMode);
        }

        /// <summary>
        /// The 15-byte domain-table entry: domain ID, subnet, node (bit 7 set), length, key (all
        /// 0xFF without one).
        /// </summary>
        private static byte[] DomainEntry(uint index, IAddres newAddres, byte[] key)
        {
            byte[] data = new byte[16];
            data[0] = (byte)index;
            Array.Copy(newAddres.DomenID, 0, data, 1, 6);
            data[7] = newAddres.SegmentAddres;
            data[8] = (byte)(newAddres.NodeAddres | 0x80);
            data[9] = (byte)newAddres.DomenLenght;
            for (int i = 0; i < 6; i++)
            {
                data[10 + i] = key != null ? key[i] : (byte)0xFF;
            }
            return data;
        }

        /// <summary>
        /// Neuron ID and program ID from the first 21 bytes of the read-only data.
        /// </summary>
        private static IAddres ReadOnlyAddress(byte[] data)
        {
            if (data == null || data.Length < 21)
            {
                return null;
            }

            byte[] nid = new byte[6];
            byte[] pid = new byte[8];
            Array.Copy(data, 0, nid, 0, 6);
            Array.Copy(data, 13, pid, 0, 8);
            IAddres result = new LonAddress(new byte[6], 0, 0, 0);
            result.SetNID(nid);
            result.SetPID(pid);
            return result;
        }

        /// <summary>
        /// The interface's own domain-table entry at index; null when it does not answer.
        /// </summary>
        public OutParam QueryDomain(int index, bool authMode)
        {
            byte[] entry = RequestLocal(MessageCode.NM_query_domain, new byte[] { (byte)index }, authMode);
            if (entry == null || entry.Length < 15)
            {
                return null;
            }

            byte[] domain = new byte[6];
            byte[] key = new byte[6];
            Array.Copy(entry, 0, domain, 0, 6);
            Array.Copy(entry, 9, key, 0, 6);
            return new OutParam(domain, entry[8], entry[6], entry[7] & 0x7F, key);
        }

        /// <summary>
        /// Writes the interface's own domain-table entry at index: the address's domain, subnet
        /// and node with the key (none when null).
        /// </summary>
        public bool UpdateDomain(uint index, IAddres newAddres, byte[] key)
        {
            return RequestLocal(MessageCode.NM_update_domain, DomainEntry(index, newAddres, key), false) != null;
        }

        /// <summary>
        /// The interface's own Neuron ID and program ID.
        /// </summary>
        public IAddres GetNid()
        {
            return ReadOnlyAddress(RequestLocal(MessageCode.NM_query_cnfg,
                new byte[] { READ_ONLY_RELATIVE, 0, 0, 21 }, false));
        }
    }
}
