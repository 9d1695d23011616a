using System;
using ldv;
using Core;
using BaseLonPackets.Structs;
using MessageCode = BaseLonPackets.Packets.MessageCode;

namespace Telvanor.WraperOpenLDV
{
    /// <summary>
    /// Requests to the nodes: network management, and the application messages of the devices
    /// (memory read and write, fill, reset, commands).
    /// </summary>
    public unsafe partial class OpenLDVtools
    {
        /// <summary>
        /// Memory-kind bits of an application read or write (bits 5-7 of its first byte).
        /// </summary>
        private const byte MAIN_INT_RAM = 0x00;
        private const byte MAIN_EXT_RAM = 0x20;
        private const byte RF_INT_RAM = 0x40;
        private const byte RF_EXT_RAM = 0x60;
        private const byte MAIN_INT_ROM = 0x80;
        private const byte MAIN_EXT_ROM = 0xA0;
        private const byte RF_INT_ROM = 0xC0;
        private const byte RF_EXT_ROM = 0xE0;

        /// <summary>
        /// Size of the configuration block.
        /// </summary>
        private const int CONFIG_SIZE = 25;

        /// <summary>
        /// Where the S2 key lies in a node's memory.
        /// </summary>
        private const int S2_KEY_ADDRESS = 0x4FE0;

        /// <summary>
        /// Write-memory form: recompute the configuration checksum.
        /// </summary>
        private const byte CNFG_CS_RECALC = 4;

        /// <summary>
        /// A network-management request to the node.
        /// </summary>
        private byte[] Request(IAddres addres, MessageCode code, byte[] data, bool authMode, RespAddrDtl* source = null)
        {
            SendAddrDtl addr = default(SendAddrDtl);
            FillAddress(addres, &addr);
            return Request(&addr, code, data, authMode, source);
        }

        /// <summary>
        /// A network-management message without response (acknowledged or not); true when it
        /// completes.
        /// </summary>
        private bool Send(IAddres addres, ServiceType service, MessageCode code, byte[] data, bool authMode)
        {
            SendAddrDtl addr = default(SendAddrDtl);
            FillAddress(addres, &addr);
            return Transact(&addr, service, (int)code, data, authMode) != null;
        }

        /// <summary>
        /// An application request; the device answers with the request's own code, so the
        /// interface's rule (exact echo below 0x30) checks it. Returns the whole response.
        /// </summary>
        private byte[] Application(IAddres addres, int code, byte[] data, bool authMode)
        {
            SendAddrDtl addr = default(SendAddrDtl);
            FillAddress(addres, code, &addr);
            byte[] reply = Transact(&addr, ServiceType.REQUEST, code, data, authMode);
            if (reply == null || !m_oNi.IsSuccessResponse((sbyte)code, (sbyte)reply[0]))
            {
                return null;
            }
            return reply;
        }

        /// <summary>
        /// First byte of a memory address: the kind in bits 5-7, address bits 16-20 below.
        /// </summary>
        private static void MemoryAddress(byte[] data, byte kind, int offset)
        {
            data[0] = (byte)(kind | ((offset >> 16) & 0x1F));
            data[1] = (byte)(offset >> 8);
            data[2] = (byte)offset;
        }

        /// <summary>
        /// Reads size bytes of the kind's memory; the response echoes the address and the size
        /// less one, then the bytes.
        /// </summary>
        private BaseMessage ReadArea(IAddres addres, byte kind, int offset, int size, bool authMode)
        {
            byte[] data = new byte[4];
            MemoryAddress(data, kind, offset);
            data[3] = (byte)(size - 1);

            byte[] reply = Application(addres, (int)MessageCode.Read, data, authMode);
            if (reply == null || reply.Length != 5 + size || reply[1] != data[0] || reply[2] != data[1] || reply[3] != data[2])
            {
                return null;
            }

            byte[] bytes = new byte[size];
            Array.Copy(reply, 5, bytes, 0, size);
            var result = new LDVMessage(bytes, size, offset);
            result.Address = addres;
            return result;
        }

        /// <summary>
        /// Writes the message's bytes at its offset into the kind's memory; the response echoes
        /// the address, then a status byte whose bit 0 is an error.
        /// </summary>
        private bool WriteArea(IAddres addres, byte kind, LDVMessage msg, bool authMode)
        {
            int size = msg.GetLength();
            byte[] data = new byte[3 + size];
            MemoryAddress(data, kind, msg.GetOffset());
            sbyte* bytes = msg.Data();
            for (int i = 0; i < size; i++)
            {
                data[3 + i] = (byte)bytes[i];
            }

            byte[] reply = Application(addres, (int)MessageCode.Write, data, authMode);
            return reply != null && reply.Length >= 5 && reply[1] == data[0] && reply[2] == data[1] && reply[3] == data[2]
                   && (reply[4] & 0x01) == 0;
        }

        public bool WriteMainIntROM(IAddres addres, LDVMessage msg, bool authMode)
        {
            return WriteArea(addres, MAIN_INT_ROM, msg, authMode);
        }

        public bool WriteMainIntRAM(IAddres addres, LDVMessage msg, bool authMode)
        {
            return WriteArea(addres, MAIN_INT_RAM, msg, authMode);
        }

        public bool WriteMainExtROM(IAddres addres, LDVMessage msg, bool authMode)
        {
            return WriteArea(addres, MAIN_EXT_ROM, msg, authMode);
        }

        public bool WriteMainExtRAM(IAddres addres, LDVMessage msg, bool authMode)
        {
            return WriteArea(addres, MAIN_EXT_RAM, msg, authMode);
        }

        public bool WriteRfIntROM(IAddres addres, LDVMessage msg, bool authMode)
        {
            return WriteArea(addres, RF_INT_ROM, msg, authMode);
        }

        public bool WriteRfIntRAM(IAddres addres, LDVMessage msg, bool authMode)
        {
            return WriteArea(addres, RF_INT_RAM, msg, authMode);
        }

        public bool WriteRfExtROM(IAddres addres, LDVMessage msg, bool authMode)
        {
            return WriteArea(addres, RF_EXT_ROM, msg, authMode);
        }

        public bool WriteRfExtRAM(IAddres addres, LDVMessage msg, bool authMode)
        {
            return WriteArea(addres, RF_EXT_RAM, msg, authMode);
        }

        public BaseMessage ReadRAM(IAddres addres, int offset, int size, bool authMode)
        {
            return ReadArea(addres, MAIN_INT_RAM, offset, size, authMode);
        }

        public BaseMessage ReadROM(IAddres addres, int offset, int size, bool authMode)
        {
            return ReadArea(addres, MAIN_INT_ROM, offset, size, authMode);
        }

        public BaseMessage ReadExtRAM(IAddres addres, int offset, int size, bool authMode)
        {
            return ReadArea(addres, MAIN_EXT_RAM, offset, size, authMode);
        }

        public BaseMessage ReadExtROM(IAddres addres, int offset, int size, bool authMode)
        {
            return ReadArea(addres, MAIN_EXT_ROM, offset, size, authMode);
        }

        public BaseMessage ReadRfRAM(IAddres addres, int offset, int size, bool authMode)
        {
            return ReadArea(addres, RF_INT_RAM, offset, size, authMode);
        }

        public BaseMessage ReadRfROM(IAddres addres, int offset, int size, bool authMode)
        {
            return ReadArea(addres, RF_INT_ROM, offset, size, authMode);
        }

        public BaseMessage ReadRfExtRAM(IAddres addres, int offset, int size, bool authMode)
        {
            return ReadArea(addres, RF_EXT_RAM, offset, size, authMode);
        }

        public BaseMessage ReadRfExtROM(IAddres addres, int offset, int size, bool authMode)
        {
            return ReadArea(addres, RF_EXT_ROM, offset, size, authMode);
        }

        /// <summary>
        /// Sets size bytes of the external memory from offset to mask.
        /// </summary>
        public bool MemSet(IAddres addres, int offset, short size, byte mask, bool authMode)
        {
            byte[] data = new byte[6];
            MemoryAddress(data, MAIN_EXT_ROM, offset);
            data[3] = (byte)size;
            data[4] = (byte)(size >> 8);
            data[5] = mask;
            return Application(addres, (int)MessageCode.MemSet, data, authMode) != null;
        }

        /// <summary>
        /// Restarts the device.
        /// </summary>
        public bool Reset(IAddres addres, bool authMode)
        {
            return Application(addres, (int)MessageCode.Reset, new byte[0], authMode) != null;
        }

        /// <summary>
        /// Any application command with the message's bytes; the response's bytes after its code,
        /// or null.
        /// </summary>
        public BaseMessage WriteNode(IAddres addres, int command, LDVMessage msg, bool authMode)
        {
            int size = msg.GetLength();
            byte[] data = new byte[size];
            sbyte* bytes = msg.Data();
            for (int i = 0; i < size; i++)
            {
                data[i] = (byte)bytes[i];
            }

            byte[] reply = Application(addres, command, data, authMode);
            if (reply == null)
            {
                return null;
            }

            byte[] answer = new byte[reply.Length - 1];
            Array.Copy(reply, 1, answer, 0, answer.Length);
            var result = new LDVMessage(answer, answer.Length);
            result.Address = addres;
            return result;
        }

        /// <summary>
        /// Network-management write of size bytes into the memory that mode selects (0 absolute,
        /// 2 configuration); form says what the node does after it (checksum, reset).
        /// </summary>
        public bool WriteMemory(IAddres addres, byte mode, int offset, byte form, byte[] data, int size, bool authMode)
        {
            byte[] request = new byte[5 + size];
            request[0] = mode;
            request[1] = (byte)(offset >> 8);
            request[2] = (byte)offset;
            request[3] = (byte)size;
            request[4] = form;
            Array.Copy(data, 0, request, 5, size);
            return Request(addres, MessageCode.NM_write_memory, request, authMode) != null;
        }

        /// <summary>
        /// Network-management read of count bytes of the memory that mode selects.
        /// </summary>
        private byte[] ReadMemory(IAddres addres, byte mode, int offset, int count, bool authMode)
        {
            byte[] data = Request(addres, MessageCode.NM_query_cnfg, new byte[] { mode, (byte)(offset >> 8), (byte)offset, (byte)count }, authMode);
            return data != null && data.Length == count ? data : null;
        }

        /// <summary>
        /// The configuration byte at offset (as byte 0).
        /// </summary>
        public byte[] QueryConfigData(IAddres addres, int offset, bool authMode)
        {
            return ReadMemory(addres, CONFIG_RELATIVE, offset, 1, authMode);
        }

        /// <summary>
        /// The whole configuration block.
        /// </summary>
        public byte[] QueryConfigData(IAddres addres, bool authMode)
        {
            return ReadMemory(addres, CONFIG_RELATIVE, 0, CONFIG_SIZE, authMode);
        }

        public bool WriteConfigData(IAddres addres, int offset, byte[] data, bool authMode)
        {
            return WriteMemory(addres, CONFIG_RELATIVE, offset, CNFG_CS_RECALC, data, data.Length, authMode);
        }

        /// <summary>
        /// Writes the S2 key into the node's memory.
        /// </summary>
        public bool WriteKey(IAddres addres, byte[] s2Key)
        {
            return WriteMemory(addres, 0, S2_KEY_ADDRESS, 0, s2Key, s2Key.Length, false);
        }

        /// <summary>
        /// Modes 0 and 1 (application offline, online) are acknowledged, 2 and 4 (resets) go
        /// unacknowledged; any other mode carries the state and waits for the response.
        /// </summary>
        public bool SetNodeMode(IAddres addres, byte mode, byte state, bool authMode)
        {
            switch (mode)
            {
                case 0:
                case 1:
                    return Send(addres, ServiceType.ACKD, MessageCode.NM_set_node_mode, new byte[] { mode }, authMode);
                case 2:
                case 4:
                    return Send(addres, ServiceType.UNACKD, MessageCode.NM_set_node_mode, new byte[] { mode }, authMode);
                default:
                    return Request(addres, MessageCode.NM_set_node_mode, new byte[] { mode, state }, authMode) != null;
            }
        }

        public void Wink(IAddres addres, bool authMode)
        {
            Send(addres, ServiceType.UNACKD, MessageCode.NM_wink, new byte[0], authMode);
        }

        public bool ChecksumRecalculate(IAddres addres, byte mode, bool authMode)
        {
            return Request(addres, MessageCode.NM_checksum_recalc_request, new byte[] { mode }, authMode) != null;
        }

        /// <summary>
        /// The node's domain-table entry at index.
        /// </summary>
        public bool QueryDomain(IAddres addres, uint index, OutParam result, bool authMode)
        {
            byte[] entry = Request(addres, MessageCode.NM_query_domain, new byte[] { (byte)index }, authMode);
            if (entry == null || entry.Length < 15)
            {
                return false;
            }

            result.domainId = new byte[6];
            Array.Copy(entry, 0, result.domainId, 0, 6);
            result.subnetId = entry[6];
            result.nodeId = entry[7] & 0x7F;
            result.domainIdLength = entry[8];
            result.Key = new byte[6];
            Array.Copy(entry, 9, result.Key, 0, 6);
            return true;
        }

        /// <summary>
        /// Writes the node's domain-table entry at index; sent authenticated when a key is given.
        /// </summary>
        public bool UpdateDomain(IAddres destinationAddres, uint index, IAddres newAddres, byte[] key)
        {
            return Request(destinationAddres, MessageCode.NM_update_domain, DomainEntry(index, newAddres, key), key != null) != null;
        }

        public bool LeaveDomain(IAddres addres)
        {
            return Request(addres, MessageCode.NM_leave_domain, new byte[] { 0 }, false) != null;
        }

        private bool UpdateAddress(IAddres addres, byte index, byte[] entry, bool authMode)
        {
            byte[] data = new byte[6];
            data[0] = index;
            Array.Copy(entry, 0, data, 1, entry.Length);
            return Request(addres, MessageCode.NM_update_address, data, authMode) != null;
        }

        /// <summary>
        /// Address-table entries 0 to 3: broadcast, node 1 of the device's subnet, the subnet's
        /// group when isKsg (else empty), empty.
        /// </summary>
        public bool UpdateAddress(IAddres addres, bool isKsg, bool authMode)
        {
            for (byte index = 0; index < 4; index++)
            {
                byte[] entry;
                if (index == 0)
                    entry = Broadcast();
                else if (index == 1)
                    entry = Node(addres.SegmentAddres, 1);
                else if (index == 2 && isKsg)
                    entry = new SendGroup { Type = 1, GrSize = 1, Domain = 0, Member = 0, Group = addres.SegmentAddres, Retry = 2, Rpt_timer = 5, Rcv_timer = 1, Tx_timer = 5 }.GetMap();
                else
                    entry = new SendSnode { Type = 0, Domain = 0, Rpt_timer = 5, Retry = 3, Rsvd0 = 0, Tx_timer = 9, Subnet = 0, Node = 0 }.GetMap();

                if (!UpdateAddress(addres, index, entry, authMode))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Address-table entry index: broadcast for 0, else the given node of the device's subnet.
        /// </summary>
        public bool UpdateAddress(IAddres addres, byte index, byte node, bool authMode)
        {
            return UpdateAddress(addres, index, index == 0 ? Broadcast() : Node(addres.SegmentAddres, node), authMode);
        }

        private static byte[] Broadcast()
        {
            return new SendBcast { Type = 3, Domain = 0, Rsvd0 = 0, Backlog = 8, Rpt_timer = 5, Retry = 3, Rsvd1 = 0, Tx_timer = 9, Subnet = 0 }.GetMap();
        }

        private static byte[] Node(byte subnet, byte node)
        {
            return new SendSnode { Type = 1, Domain = 0, Rpt_timer = 5, Retry = 3, Rsvd0 = 0, Tx_timer = 9, Subnet = subnet, Node = node }.GetMap();
        }

        /// <summary>
        /// Asks the node for its Neuron ID and program ID (respond-to-query on, query of the
        /// selected node, off again); the result carries the address the answer came from.
        /// </summary>
        public IAddres FindDevice(IAddres addres)
        {
            if (!Send(addres, ServiceType.ACKD, MessageCode.NM_respond_to_query_id, new byte[] { 1 }, false))
            {
                return null;
            }

            RespAddrDtl source;
            byte[] id = Request(addres, MessageCode.NM_query_id, new byte[] { 1 }, false, &source);
            Send(addres, ServiceType.ACKD, MessageCode.NM_respond_to_query_id, new byte[] { 0 }, false);
            if (id == null || id.Length < 14)
            {
                return null;
            }

            byte[] nid = new byte[6];
            byte[] pid = new byte[8];
            Array.Copy(id, 0, nid, 0, 6);
            Array.Copy(id, 6, pid, 0, 8);
            IAddres result = new LonAddress(addres.DomenID, addres.DomenLenght, source.src_subnet, source.src_node & 0x7F);
            result.SetNID(nid);
            result.SetPID(pid);
            return result;
        }

        public IAddres GetNid(IAddres addres, bool authMode)
        {
            return ReadOnlyAddress(ReadMemory(addres, READ_ONLY_RELATIVE, 0, 21, authMode));
        }

        /// <summary>
        /// The node's status: error counters, reset cause, state, version, error log, model.
        /// </summary>
        public BaseMessage QueryStatus(IAddres addres, bool authMode)
        {
            byte[] status = Request(addres, MessageCode.NM_query_status, new byte[0], authMode);
            if (status == null)
            {
                return null;
            }

            var result = new LDVMessage(status, status.Length);
            result.Address = addres;
            return result;
        }

        public bool ClearStatus(IAddres addres, bool authMode)
        {
            return Request(addres, MessageCode.NM_clear_status, new byte[0], authMode) != null;
        }

        /// <summary>
        /// Clears the interface's own counters.
        /// </summary>
        public bool ClearStatus()
        {
            return RequestLocal(MessageCode.NM_clear_status, new byte[0], false) != null;
        }

        /// <summary>
        /// The interface's own transceiver statistics: twelve big-endian 16-bit counters.
        /// </summary>
        public BaseMessage GetStatistics()
        {
            byte[] stats = RequestLocal(MessageCode.NM_query_cnfg, new byte[] { STATS_RELATIVE, 0, 0, 24 }, false);
            return stats == null ? null : new LDVMessage(stats, stats.Length);
        }
    }
}
