// Stand-in for a panel (see PanelServer.cs): the panel's LON network interface (the adapter that the
// frames of src/BaseLonPackets/Transport/LonTransport.cs talk to) and the simulated LON network
// behind it (LonNode.cs). One interface per panel: its state outlives the sessions.
//
// A request frame (type 04) carries a command, its first byte the CommandType:
//   01 ReadMem hi lo n       n (< 128) bytes of the interface's memory: 0000 identity byte (device
//                            type in bits 0-4, subtype in bits 5-7) and version, 4FE0 the 32-byte
//                            encryption key, F000 the read-only block (Neuron ID 0-5, program ID 13-20)
//   02 WriteMem hi lo data   (F000 and up is read-only)
//   03 SendPacket code flags addr.. data   a message to the network; flags: bits 5-6 service (3 =
//                            request), bits 3-4 address mode (0 subnet/node, 2 broadcast to a subnet,
//                            3 Neuron ID), bit 1 authenticated. Each node reached may answer; the
//                            answers of a request wait to be polled, or, when no node answers, the
//                            one byte 10. A new request drops answers nobody polled.
//   05 SetConfigParams ..    resets the interface: the configuration's authentication bit
//                            (byte 24, 0x08) turns the encryption of its messages on or off
//   10 UpdateDomain entry    (bit 7 of the length byte: index 1)   11 QueryDomain index<<7
//   12 UpdateConfigData (25 bytes)   13 QueryConfigData   14 RetrieveStatus (29 bytes: transmission
//   errors 0-1, transaction timeouts 2-3, layer 2 received 15-16, layer 3 transmitted 19-20)
//   15 ClearStatus   16 UpdateAddress index entry
// A poll frame (type 05, no payload) takes the next packet the interface received: 80|service,
// code, 00, the sender's subnet and node, data; service-pin messages (code 7F) come as 82 7F ..
// Answers: 9D len status data xor, status 80 (| 01 while encrypting) or an error code: 1 bad frame,
// 2 unknown command, 3 bad arguments.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PanelStandIn
{
    public class LonInterface
    {
        public const byte BadFrame = 1;
        public const byte UnknownCommand = 2;
        public const byte BadArguments = 3;

        public const int KeyAddress = 0x4FE0;
        public const int ReadOnlyAddress = 0xF000;

        /// <summary>
        /// The domain, subnet and node addresses of the network this panel starts with.
        /// </summary>
        public const byte Domain = 0x11;
        public const byte Subnet = 3;
        public const byte InterfaceNode = 125;
        public const byte ControllerNode = 1;

        /// <summary>
        /// Identity byte of a Панель-2-ПРО (type 0x1C, subtype 2), the panel and its segment controller.
        /// </summary>
        public const byte PanelIdentity = 0x5C;

        private readonly List<byte[]> received = new List<byte[]>();
        private int transmissionErrors;
        private int transactionTimeouts;
        private int layer2Received;
        private int layer3Transmitted;

        public LonInterface()
        {
            Memory[0] = PanelIdentity;
            Memory[1] = 3;
            Array.Copy(new byte[] { 0x05, 0x0A, 0x0B, 0x0C, 0x00, InterfaceNode }, 0, Memory, ReadOnlyAddress, 6);
            Array.Copy(Pid(InterfaceNode), 0, Memory, ReadOnlyAddress + 13, 8);
            Domains = new[] { DomainEntry.Create(Domain, Subnet, InterfaceNode), new DomainEntry() };

            foreach (var node in new byte[] { ControllerNode, 5, 6 })
            {
                Nodes.Add(new LonNode(new byte[] { 0x05, 0x0A, 0x0B, 0x0C, 0x01, node }, Pid(node), DomainEntry.Create(Domain, Subnet, node)));
            }
            // The segment controller's table: one 8-byte record a node, bit 7 of its first byte set
            // for a node that is not there.
            var table = Nodes[0].Area(0);
            table[0] = PanelIdentity;
            for (var node = 1; node < 128; node++)
            {
                table[node * 8] = Nodes.Any(n => n.Domains[0].Node == node) ? (byte)0x01 : (byte)0x80;
            }
        }

        public byte[] Memory { get; } = new byte[0x10000];

        public byte[] Config { get; } = new byte[25];

        public DomainEntry[] Domains { get; }

        public byte[][] AddressTable { get; } = Enumerable.Range(0, 15).Select(i => new byte[5]).ToArray();

        public List<LonNode> Nodes { get; } = new List<LonNode>();

        public bool Encrypting { get; private set; }

        public byte[] Key => Memory.Skip(KeyAddress).Take(LonNode.KeySize).ToArray();

        public LonNode Node(int node)
        {
            lock (this)
            {
                return Nodes.First(n => n.Domains.Any(d => d.InUse && d.Node == node));
            }
        }

        /// <summary>
        /// The node's service pin is pressed: its service-pin message reaches the interface.
        /// </summary>
        public void PressServicePin(LonNode node)
        {
            lock (this)
            {
                Receive(0x82, node, node.ServicePin());
            }
        }

        /// <summary>
        /// Serves one frame's payload; the status byte of the answer, with its data.
        /// </summary>
        public byte Handle(byte frameType, byte[] payload, out byte[] data)
        {
            lock (this)
            {
                data = null;
                if (frameType == 0x05)
                {
                    if (received.Count > 0)
                    {
                        data = received[0];
                        received.RemoveAt(0);
                    }
                    return Status;
                }
                if (frameType != 0x04 || payload.Length == 0)
                {
                    return BadFrame;
                }
                try
                {
                    return Command(payload, ref data);
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
                {
                    data = null;
                    return BadArguments;
                }
            }
        }

        private byte Status => (byte)(0x80 | (Encrypting ? 1 : 0));

        private byte Command(byte[] p, ref byte[] data)
        {
            var address = p.Length > 2 ? p[1] << 8 | p[2] : 0;
            switch (p[0])
            {
                case 0x01: // ReadMem
                    data = Memory.Skip(address).Take(p[3] & 0x7F).ToArray();
                    return data.Length == (p[3] & 0x7F) ? Status : BadArguments;
                case 0x02: // WriteMem
                    if (address + p.Length - 3 > ReadOnlyAddress) return BadArguments;
                    Array.Copy(p, 3, Memory, address, p.Length - 3);
                    return Status;
                case 0x03:
                    return SendPacket(p);
                case 0x05: // SetConfigParams: reset
                    Encrypting = (Config[24] & 0x08) != 0;
                    return Status;
                case 0x10: // UpdateDomain
                    Domains[p[9] >> 7].Load(p, 1, 0x7F);
                    return Status;
                case 0x11: // QueryDomain
                    data = Domains[p[1] >> 7].ToBytes();
                    return Status;
                case 0x12: // UpdateConfigData
                    Array.Copy(p, 1, Config, 0, Config.Length);
                    return Status;
                case 0x13: // QueryConfigData
                    data = (byte[])Config.Clone();
                    return Status;
                case 0x14: // RetrieveStatus
                    data = new byte[29];
                    Put16(data, 0, transmissionErrors);
                    Put16(data, 2, transactionTimeouts);
                    Put16(data, 15, layer2Received);
                    Put16(data, 19, layer3Transmitted);
                    return Status;
                case 0x15: // ClearStatus
                    transmissionErrors = transactionTimeouts = layer2Received = layer3Transmitted = 0;
                    return Status;
                case 0x16: // UpdateAddress
                    Array.Copy(p, 2, AddressTable[p[1]], 0, 5);
                    return Status;
                default:
                    return UnknownCommand;
            }
        }

        private byte SendPacket(byte[] p)
        {
            var code = p[1];
            var service = (p[2] >> 5) & 0x03;
            var authenticated = (p[2] & 0x02) != 0;
            var dataStart = 5;
            IEnumerable<LonNode> targets;
            switch ((p[2] >> 3) & 0x03)
            {
                case 0:
                    targets = Nodes.Where(n => n.Has(Domains[0], p[3], p[4]));
                    break;
                case 2:
                    targets = Nodes.Where(n => Domains[0].SameDomain(n.EntryFor(Domains[0])) && (p[3] == 0 || n.EntryFor(Domains[0]).Subnet == p[3]));
                    break;
                case 3:
                    dataStart = 10;
                    targets = Nodes.Where(n => n.Nid.SequenceEqual(p.Skip(4).Take(6)));
                    break;
                default:
                    targets = Enumerable.Empty<LonNode>();
                    break;
            }
            if (p.Length < dataStart) return BadArguments;

            layer3Transmitted++;
            var request = service == 3;
            if (request)
            {
                received.RemoveAll(packet => packet.Length < 2 || packet[1] != 0x7F);
            }
            var data = p.Skip(dataStart).ToArray();
            var answered = false;
            foreach (var node in targets.ToList())
            {
                var answer = node.Receive(this, code, authenticated, data);
                if (answer != null && request)
                {
                    answered |= Receive((byte)(0x80 | service), node, answer);
                }
            }
            if (request && !answered)
            {
                transactionTimeouts++;
                received.Add(new byte[] { 0x10 });
            }
            return Status;
        }

        /// <summary>
        /// Queues a packet from the node: header (service, code, subnet, node) and data.
        /// </summary>
        private bool Receive(byte service, LonNode node, byte[] answer)
        {
            var from = node.EntryFor(Domains[0]);
            var packet = new[] { service, answer[0], (byte)0, from.Subnet, from.Node }.Concat(answer.Skip(1)).ToArray();
            if (packet.Length > 255)
            {
                transmissionErrors++;
                return false;
            }
            layer2Received++;
            received.Add(packet);
            return true;
        }

        private static void Put16(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }

        private static byte[] Pid(byte node)
        {
            return new byte[] { 0x9F, 0xFF, 0xFF, 0x05, 0x01, 0x1C, 0x04, node };
        }
    }
}
