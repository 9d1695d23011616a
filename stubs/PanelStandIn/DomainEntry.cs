// Stand-in for a panel (see PanelServer.cs): one entry of a domain table, kept by the panel's LON
// interface (LonInterface.cs) and by each simulated node (LonNode.cs).
//
// On the wire (update and query of a domain, local or over the network) an entry is 15 bytes:
// domain ID (6), subnet, node with bit 7 set, domain length, authentication key (6).
// A length above 6 marks an entry not in use.
using System;
using System.Linq;

namespace PanelStandIn
{
    public class DomainEntry
    {
        public const int Size = 15;

        public byte[] Id { get; } = new byte[6];

        public byte Subnet { get; set; }

        public byte Node { get; set; }

        public byte Length { get; set; } = 0xFF;

        public byte[] Key { get; } = Enumerable.Repeat((byte)0xFF, 6).ToArray();

        public bool InUse => Length <= 6;

        public static DomainEntry Create(byte domain, byte subnet, byte node)
        {
            var entry = new DomainEntry { Subnet = subnet, Node = node, Length = 1 };
            entry.Id[0] = domain;
            return entry;
        }

        /// <summary>
        /// Takes the entry's 15 bytes from data at offset; the length byte masked with lengthMask.
        /// </summary>
        public void Load(byte[] data, int offset, byte lengthMask)
        {
            Array.Copy(data, offset, Id, 0, 6);
            Subnet = data[offset + 6];
            Node = (byte)(data[offset + 7] & 0x7F);
            Length = (byte)(data[offset + 8] & lengthMask);
            Array.Copy(data, offset + 9, Key, 0, 6);
        }

        public byte[] ToBytes()
        {
            var data = new byte[Size];
            Array.Copy(Id, data, 6);
            data[6] = Subnet;
            data[7] = (byte)(Node | 0x80);
            data[8] = Length;
            Array.Copy(Key, 0, data, 9, 6);
            return data;
        }

        /// <summary>
        /// The same domain: both in use, of one length, with the same ID bytes within it.
        /// </summary>
        public bool SameDomain(DomainEntry other)
        {
            return InUse && other.InUse && Length == other.Length && Id.Take(Length).SequenceEqual(other.Id.Take(Length));
        }
    }
}
