// Stand-in for a panel (see PanelServer.cs): one simulated LON node behind the panel's LON
// interface. It keeps a domain table (2 entries), an address table (15 entries of 5 bytes), a
// 25-byte configuration block (byte 24 bit 0x08: authentication), its memory, status counters,
// Neuron ID and program ID, and answers the messages of src/BaseLonPackets/Packets.
//
// Memory: the application messages Read (09), Write (0A) and MemSet (2E) name an area in bits 5-7
// of their first address byte (00 RAM, 80 ROM, 20 external RAM, A0 external ROM, 40/C0/60/E0 the
// radio part's) and a 21-bit address; each area holds 64 KB. Network management reads (6D) and
// writes (6E) name a mode: 0 absolute memory (the 32-byte encryption key at 4FE0), 1 the read-only
// block (Neuron ID 0-5, program ID 13-20; 21 bytes), 2 the configuration block.
//
// Answers: application messages echo their code; network management answers code&1F|20 on success,
// code&1F on failure. Status (query_status, 15 bytes): transmission errors (2), transaction
// timeouts (2), receive transaction full (2), lost messages (2), missed messages (2: messages
// refused for authentication), reset cause, node state (set_node_mode 3), version, error log
// (0x8F after a refused message), model.
// Authentication, loaded from the configuration at each reset: the node then takes only messages
// the interface sends encrypted with the node's own key, and an authenticated message only when the
// interface's domain key equals the node's. An application that is off line (set_node_mode 0)
// takes network management only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PanelStandIn
{
    public class LonNode
    {
        public const int AreaSize = 0x10000;
        public const int KeyAddress = 0x4FE0;
        public const int KeySize = 32;

        /// <summary>
        /// The area that network management mode 0 reads and writes.
        /// </summary>
        public const int Absolute = 0x100;

        private readonly Dictionary<int, byte[]> areas = new Dictionary<int, byte[]>();
        private bool online = true;
        private bool respondToQuery;
        private int missed;
        private byte resetCause = 0x01;
        private byte errorLog;

        public LonNode(byte[] nid, byte[] pid, DomainEntry domain)
        {
            Nid = nid;
            Pid = pid;
            Domains = new[] { domain, new DomainEntry() };
        }

        public byte[] Nid { get; }

        public byte[] Pid { get; }

        public DomainEntry[] Domains { get; }

        public byte[][] AddressTable { get; } = Enumerable.Range(0, 15).Select(i => new byte[5]).ToArray();

        public byte[] Config { get; } = new byte[25];

        /// <summary>
        /// Authentication in force since the last reset.
        /// </summary>
        public bool Authenticating { get; private set; }

        public byte State { get; private set; } = 4;

        public byte Checksum { get; private set; }

        public int Winks { get; private set; }

        public int Resets { get; private set; }

        /// <summary>
        /// One memory area (RAM, ROM, ... by the bits 5-7 of the first address byte).
        /// </summary>
        public byte[] Area(int kind)
        {
            if (!areas.TryGetValue(kind, out var area))
            {
                areas[kind] = area = new byte[AreaSize];
            }
            return area;
        }

        public byte[] Key => Area(Absolute).Skip(KeyAddress).Take(KeySize).ToArray();

        /// <summary>
        /// The entry of the domain the interface sends in, or the first entry.
        /// </summary>
        public DomainEntry EntryFor(DomainEntry domain)
        {
            return Domains.FirstOrDefault(d => d.SameDomain(domain)) ?? Domains[0];
        }

        public bool Has(DomainEntry domain, byte subnet, byte node)
        {
            return Domains.Any(d => d.SameDomain(domain) && d.Subnet == subnet && d.Node == node);
        }

        /// <summary>
        /// A message from the interface; the answer (code and data) or null when the node gives none.
        /// </summary>
        public byte[] Receive(LonInterface from, byte code, bool authenticated, byte[] data)
        {
            if (Authenticating && (!from.Encrypting || !from.Key.SequenceEqual(Key) ||
                authenticated && !from.Domains[0].Key.SequenceEqual(EntryFor(from.Domains[0]).Key)))
            {
                missed++;
                errorLog = 0x8F;
                return null;
            }
            if (!online && code < 0x50)
            {
                return null;
            }
            try
            {
                return Handle(code, data);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
            {
                // A message too short for its code, or memory out of range.
                return code >= 0x50 ? new[] { (byte)(code & 0x1F) } : null;
            }
        }

        /// <summary>
        /// The service-pin message: Neuron ID and program ID.
        /// </summary>
        public byte[] ServicePin()
        {
            return new byte[] { 0x7F }.Concat(Nid).Concat(Pid).ToArray();
        }

        private byte[] Handle(byte code, byte[] data)
        {
            var ok = (byte)(code & 0x1F | 0x20);
            switch (code)
            {
                case 0x02: // echo
                    return new[] { code }.Concat(data).ToArray();
                case 0x08: // reset
                    Reset();
                    return new[] { code };
                case 0x09: // read: address, size - 1
                    return new[] { code }.Concat(data.Take(4)).Concat(Slice(data, data[3] + 1)).ToArray();
                case 0x0A: // write: address, data
                    var written = Put(data, data.Skip(3).ToArray());
                    return new[] { code, data[0], data[1], data[2], (byte)(written ? 0 : 1) };
                case 0x0D: // wink
                case 0x70:
                    Winks++;
                    return new[] { code == 0x70 ? ok : code };
                case 0x2E: // memset: address, size (little-endian), bits to set
                    var bytes = Slice(data, data[3] | data[4] << 8).Select(b => (byte)(b | data[5])).ToArray();
                    Put(data, bytes);
                    return new[] { code };
                case 0x51: // query status
                    return new[] { ok, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0,
                        (byte)(missed >> 8), (byte)missed, resetCause, State, (byte)1, errorLog, Pid[5] };
                case 0x53: // clear status
                    missed = 0;
                    resetCause = 0;
                    errorLog = 0;
                    return new[] { ok };
                case 0x61: // query ID: 0 unconfigured, 1 selected, 2 either
                    var answer = data[0] == 0 ? !Domains[0].InUse : data[0] == 1 ? respondToQuery : respondToQuery || !Domains[0].InUse;
                    return answer ? new[] { ok }.Concat(Nid).Concat(Pid).ToArray() : null;
                case 0x62: // respond to query on/off
                    respondToQuery = data[0] != 0;
                    return new[] { ok };
                case 0x63: // update domain: index, entry
                    Domains[data[0]].Load(data, 1, 0xFF);
                    return new[] { ok };
                case 0x64: // leave domain
                    Domains[data[0]].Length = 0xFF;
                    return new[] { ok };
                case 0x66: // update address: index, entry
                    Array.Copy(data, 1, AddressTable[data[0]], 0, 5);
                    return new[] { ok };
                case 0x6A: // query domain
                    return new[] { ok }.Concat(Domains[data[0]].ToBytes()).ToArray();
                case 0x6C: // set node mode: 0 off line, 1 on line, 2 reset, 3 state
                    if (data[0] <= 1) online = data[0] == 1;
                    if (data[0] == 2) Reset();
                    if (data[0] == 3) State = data[1];
                    return new[] { ok };
                case 0x6D: // read memory: mode, offset, count
                    return new[] { ok }.Concat(Exactly(Block(data[0]).Skip(data[1] << 8 | data[2]).Take(data[3]).ToArray(), data[3])).ToArray();
                case 0x6E: // write memory: mode, offset, count, form, data
                    if (data[0] == 1) return new[] { (byte)(code & 0x1F) };
                    Array.Copy(data, 5, Block(data[0]), data[1] << 8 | data[2], data[3]);
                    return new[] { ok };
                case 0x6F: // checksum recalculation
                    Checksum = (byte)Config.Sum(b => b);
                    return new[] { ok };
                default:
                    return code >= 0x50 ? new[] { (byte)(code & 0x1F) } : null;
            }
        }

        private void Reset()
        {
            Resets++;
            resetCause = 0x14;
            online = true;
            respondToQuery = false;
            Authenticating = (Config[24] & 0x08) != 0;
        }

        /// <summary>
        /// Mode 0 absolute memory, 1 the read-only block, 2 the configuration.
        /// </summary>
        private byte[] Block(byte mode)
        {
            switch (mode)
            {
                case 0: return Area(Absolute);
                case 1: return Nid.Concat(new byte[7]).Concat(Pid).ToArray();
                case 2: return Config;
                default: throw new ArgumentException("mode");
            }
        }

        private byte[] Slice(byte[] address, int size)
        {
            return Exactly(Area(address[0] & 0xE0).Skip(Address(address)).Take(size).ToArray(), size);
        }

        private bool Put(byte[] address, byte[] bytes)
        {
            var offset = Address(address);
            if (offset + bytes.Length > AreaSize) return false;
            Array.Copy(bytes, 0, Area(address[0] & 0xE0), offset, bytes.Length);
            return true;
        }

        private static int Address(byte[] address)
        {
            return (address[0] & 0x1F) << 16 | address[1] << 8 | address[2];
        }

        /// <summary>
        /// The bytes when there are as many as asked for; else the access is out of range.
        /// </summary>
        private static byte[] Exactly(byte[] bytes, int size)
        {
            if (bytes.Length != size) throw new ArgumentException("out of range");
            return bytes;
        }
    }
}
