/*
 * Checks the LON packet layer byte by byte. Packet classes are built from a factory table, and
 * their GetData output is compared with expected hex strings. Each request's IsReply is then fed
 * candidate replies. Other tests parse replies (QueryDomain, QueryToSelected, QueryConfigData,
 * Message, PacketUtils) and check LonTransport framing with its XOR checksum. Further tests encode
 * address-table entries into byte maps and drive QuickLonDeviceOnlineCachedChecker through an
 * in-memory adapter that logs every RAM read. The Lon helper supplies hex conversion and the fixed
 * addresses these tests share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BaseAdapter.Address;
using BaseAdapter.Exceptions;
using BaseLonPackets;
using BaseLonPackets.Packets;
using BaseLonPackets.Structs;
using BaseLonPackets.Transport;
using Core;
using Core.Adapters;
using Core.SApi.Collections;
using Core.Utils;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    /// <summary>
    /// Shared fixtures, so expected packets and replies can be written as space-separated hex text.
    /// </summary>
    internal static class Lon
    {
        /// <summary>
        /// Every NID-addressed packet and reply below is expected to carry these six bytes
        /// unchanged.
        /// </summary>
        public static readonly byte[] Nid = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };

        public static byte[] Bytes(string hex)
        {
            // Splits on spaces and drops empty pieces, so an empty string gives an empty array, as
            // the LeaveDomainLocal reply row needs. Each piece is parsed as base 16 and throws if
            // it does not fit in a byte.
            return hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
        }

        public static string Hex(byte[] data)
        {
            // Expected strings use this format: upper-case bytes joined by single spaces. Rows
            // with no payload expect the literal text null.
            return Arrays.ArrayToString(data);
        }

        /// <summary>Subnet 3, node 5 in the one-byte domain 0x11.</summary>
        public static IAddres Node()
        {
            // In the expected bytes, subnet 3 and node 5 follow the header, for example Read gives
            // 03 09 60 03 05 and then its fields.
            return new LonAddress(new byte[] { 0x11 }, 1, 3, 5);
        }

        /// <summary>Node 0: reached by Neuron ID.</summary>
        public static IAddres ByNid()
        {
            var address = new ComAddress();
            // The PID is all zeros and never appears on the wire. ResetByNid encodes as 03 08 78
            // 00 followed by only the six NID bytes.
            address.SetNID(Nid);
            address.SetPID(new byte[8]);
            return address;
        }
    }

    /// <summary>
    /// Each test matches one packet type against a hand-written byte string for what it sends or
    /// what it accepts.
    /// </summary>
    public class LonPacketTests
    {
        /// <summary>
        /// The table holds factories, so every test case builds a fresh packet.
        /// PacketRecognisesItsReply calls GetData on the packet before IsReply, so each case needs
        /// its own object.
        /// </summary>
        private static readonly Dictionary<string, Func<BasePacket>> Packets = new Dictionary<string, Func<BasePacket>>
        {
            ["Read"] = () => new Read(Lon.Node(), 4, 0x1234, MemType.MainExtRAM, false),
            ["ReadLocal"] = () => new Read(2, 0x0102, MemType.AdapterRAM),
            ["Write"] = () => new Write(Lon.Node(), new byte[] { 0xAA, 0xBB }, 2, 0x10, MemType.RfIntROM, false),
            ["WriteLocal"] = () => new Write(new byte[] { 0xAA }, 1, 0x0102, MemType.AdapterRAM),
            ["ResetByNid"] = () => new Reset(Lon.ByNid(), false),
            ["ResetLocal"] = () => new Reset(),
            ["Wink"] = () => new Wink(Lon.Node(), false),
            ["MemSet"] = () => new MemSet(Lon.Node(), 0x012345, 0x0102, 0xFF, true),
            ["QueryStatusAuth"] = () => new QueryStatus(Lon.Node(), true),
            ["ClearStatus"] = () => new ClearStatus(Lon.Node(), false),
            ["ClearStatusLocal"] = () => new ClearStatus(),
            ["ChecksumRecalculate"] = () => new ChecksumRecalculate(Lon.Node(), 1),
            ["LeaveDomain"] = () => new LeaveDomain(Lon.Node(), 0, false),
            ["LeaveDomainLocal"] = () => new LeaveDomain(),
            ["QueryDomain"] = () => new QueryDomain(Lon.Node(), 1, false),
            ["QueryDomainLocal"] = () => new QueryDomain(1),
            ["UpdateDomain"] = () => new UpdateDomain(Lon.Node(), 1, new LonAddress(new byte[] { 0x22 }, 1, 7, 9), new byte[] { 1, 2, 3, 4, 5, 6 }),
            ["UpdateDomainLocal"] = () => new UpdateDomain(0, new LonAddress(new byte[] { 0x22 }, 1, 7, 9), null),
            ["QueryConfigData"] = () => new QueryConfigData(Lon.Node(), false),
            ["QueryConfigDataAt"] = () => new QueryConfigData(Lon.Node(), 24, false),
            ["QueryConfigDataLocal"] = () => new QueryConfigData(),
            ["WriteConfigData"] = () => new WriteConfigData(Lon.Node(), 24, new byte[] { 0x08 }, false),
            ["WriteConfigDataLocal"] = () => new WriteConfigData(new byte[] { 0x01, 0x02 }, false),
            ["WriteMemory"] = () => new WriteMemory(Lon.Node(), 0, 0x0102, 0, new byte[] { 1, 2, 3 }, 2, false),
            ["WriteKey"] = () => new WriteKey(Lon.ByNid(), new byte[] { 0xA1, 0xA2 }),
            ["WriteKeyLocal"] = () => new WriteKey(new byte[] { 0xA1, 0xA2 }),
            ["ReadKey"] = () => new ReadKey(),
            ["ReadNid"] = () => new ReadNid(Lon.Node(), false),
            ["ReadNidLocal"] = () => new ReadNid(),
            ["RetrieveStatus"] = () => new RetrieveStatus(),
            ["SetCommand"] = () => new SetCommand(Lon.Node(), 0x09, new byte[] { 0x00, 0x00, 0x10, 0x01 }, false),
            ["SetCommandGroup"] = () => new SetCommand(Lon.Node(), 0x03, new byte[] { 0x55 }, false),
            ["SetCommandToController"] = () => new SetCommand(new LonAddress(new byte[] { 0x11 }, 1, 3, 1), 0x20, new byte[0], false),
            ["SetNodeModeByNid"] = () => new SetNodeMode(Lon.ByNid(), 3, 1, false),
            ["QueryToSelected"] = () => new QueryToSelected(Lon.Node(), false),
            ["RespondToQueryOn"] = () => new RespondToQueryOnOff(Lon.Node(), true, false),
            ["RespondToQueryOnByNid"] = () => new RespondToQueryOnOff(Lon.ByNid(), true, false),
        };

        /// <summary>
        /// Worked cases follow. ReadLocal(2, 0x0102) gives 01 01 02 02: the address 01 02, then the
        /// size. Write puts offset 0x10 as 00 10 and appends AA BB. QueryConfigData reads from 00
        /// 00 with length 0x19 (25), and the At form gives 00 18 01 (offset 24, one byte). ReadNid
        /// asks for 0x15 (21) bytes. UpdateDomain's new address, subnet 7 node 9, shows as 07 89.
        /// SetCommand with command 0x03 or 0x20 switches to the 70 03 80 address form instead of 60
        /// 03 05.
        /// </summary>
        [Theory]
        [InlineData("Read", "03 09 60 03 05 20 12 34 03")]
        [InlineData("ReadLocal", "01 01 02 02")]
        [InlineData("Write", "03 0A 60 03 05 C0 00 10 AA BB")]
        [InlineData("WriteLocal", "02 01 02 AA")]
        [InlineData("ResetByNid", "03 08 78 00 01 02 03 04 05 06")]
        [InlineData("ResetLocal", "05 01 1A 03")]
        [InlineData("Wink", "03 0D 40 03 05")]
        [InlineData("MemSet", "03 2E 60 03 05 A1 23 45 02 01 FF")]
        [InlineData("QueryStatusAuth", "03 51 62 03 05")]
        [InlineData("ClearStatus", "03 53 60 03 05")]
        [InlineData("ClearStatusLocal", "15")]
        [InlineData("ChecksumRecalculate", "03 6F 60 03 05 01")]
        [InlineData("LeaveDomain", "03 64 60 03 05 00")]
        [InlineData("LeaveDomainLocal", "10 00 00 00 00 00 00 00 00 FF FF FF FF FF FF FF")]
        [InlineData("QueryDomain", "03 6A 60 03 05 01")]
        [InlineData("QueryDomainLocal", "11 80")]
        [InlineData("UpdateDomain", "03 63 62 03 05 01 22 00 00 00 00 00 07 89 01 01 02 03 04 05 06")]
        [InlineData("UpdateDomainLocal", "10 22 00 00 00 00 00 07 89 01 FF FF FF FF FF FF")]
        [InlineData("QueryConfigData", "03 6D 60 03 05 02 00 00 19")]
        [InlineData("QueryConfigDataAt", "03 6D 60 03 05 02 00 18 01")]
        [InlineData("QueryConfigDataLocal", "13")]
        [InlineData("WriteConfigData", "03 6E 60 03 05 02 00 18 01 04 08")]
        [InlineData("WriteConfigDataLocal", "12 01 02")]
        [InlineData("WriteMemory", "03 6E 60 03 05 00 01 02 02 00 01 02")]
        [InlineData("WriteKey", "03 6E 78 00 01 02 03 04 05 06 00 4F E0 02 00 A1 A2")]
        [InlineData("WriteKeyLocal", "02 4F E0 A1 A2")]
        [InlineData("ReadKey", "01 4F E0 20")]
        [InlineData("ReadNid", "03 6D 60 03 05 01 00 00 15")]
        [InlineData("ReadNidLocal", "01 F0 00 15")]
        [InlineData("RetrieveStatus", "14")]
        [InlineData("SetCommand", "03 09 60 03 05 00 00 10 01")]
        [InlineData("SetCommandGroup", "03 03 70 03 80 55")]
        [InlineData("SetCommandToController", "03 20 70 03 80")]
        [InlineData("SetNodeModeByNid", "03 6C 78 00 01 02 03 04 05 06 03 01")]
        [InlineData("QueryToSelected", "03 61 60 03 05 01")]
        [InlineData("RespondToQueryOn", "03 62 00 03 05 01")]
        [InlineData("RespondToQueryOnByNid", "03 62 38 00 01 02 03 04 05 06 01")]
        public void PacketBuildsItsBytes(string packet, string expected)
        {
            // The full GetData output must match, header included, so any extra or missing byte
            // fails the row.
            Assert.Equal(expected, Lon.Hex(Packets[packet]().GetData()));
        }

        /// <summary>
        /// A network reply starts with 80, followed by the request code less 0x40: LeaveDomain 64
        /// accepts 24, QueryDomain 6A accepts 2A, UpdateDomain 63 accepts 23, QueryConfigData 6D
        /// accepts 2D, and QueryToSelected 61 accepts 21. Read and SetCommand keep their own code
        /// 09. A lone 80 is refused everywhere. Read also refuses a reply with a changed echoed
        /// byte (12 35) or a shorter tail. Local replies are judged by length: 25 bytes for
        /// QueryConfigDataLocal and 21 for ReadNidLocal.
        /// </summary>
        [Theory]
        [InlineData("Read", "80 09 00 03 05 20 12 34 03 01 02 03 04", true)]
        [InlineData("Read", "80 09 00 03 05 20 12 34 01 01 02", false)]
        [InlineData("Read", "80 09 00 03 05 20 12 35 03 01 02 03 04", false)]
        [InlineData("Read", "10", false)]
        [InlineData("ReadLocal", "AA BB", true)]
        [InlineData("ReadLocal", "AA", false)]
        [InlineData("Write", "80 0A 00 03 05 C0 00 10 00", true)]
        [InlineData("Write", "80 0A 00 03 05 C0 00 10 01", false)]
        [InlineData("ResetByNid", "80 08", true)]
        [InlineData("ResetByNid", "00 08", false)]
        [InlineData("ChecksumRecalculate", "80 0F", false)]
        [InlineData("ChecksumRecalculate", "80", false)]
        [InlineData("LeaveDomain", "80", false)]
        [InlineData("QueryDomain", "80", false)]
        [InlineData("UpdateDomain", "80", false)]
        [InlineData("WriteMemory", "80", false)]
        [InlineData("ResetByNid", "80", false)]
        [InlineData("SetCommand", "80", false)]
        [InlineData("SetNodeModeByNid", "80", false)]
        [InlineData("LeaveDomain", "80 24", true)]
        [InlineData("LeaveDomain", "80 23", false)]
        [InlineData("LeaveDomainLocal", "", true)]
        [InlineData("QueryDomain", "80 2A", true)]
        [InlineData("QueryDomain", "80 2B", false)]
        [InlineData("UpdateDomain", "80 23", true)]
        [InlineData("UpdateDomain", "80 22", false)]
        [InlineData("QueryConfigData", "80 2D", true)]
        [InlineData("QueryConfigData", "80 2C", false)]
        [InlineData("QueryConfigDataLocal", "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00", true)]
        [InlineData("QueryConfigDataLocal", "00 00", false)]
        [InlineData("WriteMemory", "80 0E", false)]
        [InlineData("ReadKey", "01 02", false)]
        [InlineData("ReadNidLocal", "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00", true)]
        [InlineData("ReadNid", "10", false)]
        [InlineData("RetrieveStatus", "00", false)]
        [InlineData("SetCommand", "80 09", true)]
        [InlineData("SetCommand", "80 0A", false)]
        [InlineData("SetNodeModeByNid", "80 0C", false)]
        [InlineData("QueryToSelected", "80 21", true)]
        [InlineData("QueryToSelected", "80 22", false)]
        public void PacketRecognisesItsReply(string packet, string reply, bool isReply)
        {
            var sent = Packets[packet]();
            // The built bytes are discarded. This call puts the packet in its sent state before
            // the reply check, as happens when a request goes out before its reply arrives.
            sent.GetData();
            // The cast throws for a packet that is not an IRequest, so every key used by these
            // rows must name a request type.
            var request = (Core.Commands.Adapters.IRequest)sent;
            Assert.Equal(isReply, request.IsReply(Lon.Bytes(reply)));
        }

        [Fact]
        public void QueryDomainReadsTheDomainEntryFromBothReplyForms()
        {
            // After the five header bytes come the six domain ID bytes, then segment 07 and node
            // byte 89 (node 9), then the length 03 and six key bytes. ShortDomenAddres is expected
            // to equal the first ID byte, 0x11.
            var network = new QueryDomain(Lon.Node(), 0, false)
                .GetOutParam(Lon.Bytes("80 2A 00 03 05 11 22 33 44 55 66 07 89 03 A1 A2 A3 A4 A5 A6"));
            Assert.Equal("11 22 33 44 55 66", Lon.Hex(network.DomenID));
            Assert.Equal(3, network.DomenLenght);
            Assert.Equal(7, network.SegmentAddres);
            Assert.Equal(9, network.NodeAddres);
            Assert.Equal(0x11, network.ShortDomenAddres);
            Assert.Equal("A1 A2 A3 A4 A5 A6", Lon.Hex(network.Key));

            // The local form starts with 11 and has no network header. Its ID bytes are zero, 04
            // is the segment, 81 gives node 1, and 01 is the length.
            var local = new QueryDomain(0).GetOutParam(Lon.Bytes("11 00 00 00 00 00 04 81 01 FF FF FF FF FF FF"));
            Assert.Equal(4, local.SegmentAddres);
            Assert.Equal(1, local.NodeAddres);
            Assert.Equal(1, local.DomenLenght);

            // A reply code of 2B instead of 2A gives null rather than an exception.
            Assert.Null(new QueryDomain(Lon.Node(), 0, false).GetOutParam(Lon.Bytes("80 2B 00")));
        }

        [Fact]
        public void QueryToSelectedReadsTheAnsweringNode()
        {
            var query = new QueryToSelected(Lon.Node(), false);
            // After the header come segment 04 and node 0B (11), then the six NID bytes and the
            // eight PID bytes.
            var address = query.GetReplyAddres(Lon.Bytes("80 21 00 04 0B 01 02 03 04 05 06 90 00 00 00 00 00 00 01"));
            Assert.Equal(4, address.SegmentAddres);
            Assert.Equal(11, address.NodeAddres);
            Assert.Equal(Lon.Nid, address.Nid);
            Assert.Equal("90 00 00 00 00 00 00 01", Lon.Hex(address.Pid));
        }

        [Fact]
        public void QueryToSelectedByNidTakesOnlyTheSelectedNodesReply()
        {
            var query = new QueryToSelected(Lon.ByNid(), false);
            // With NID addressing, a reply must also carry the selected NID. Changing the last NID
            // byte from 06 to 07 fails IsReply and makes GetReplyAddres return null.
            query.GetData();
            Assert.True(query.IsReply(Lon.Bytes("80 21 00 04 0B 01 02 03 04 05 06 90 00 00 00 00 00 00 01")));
            Assert.False(query.IsReply(Lon.Bytes("80 21 00 04 0B 01 02 03 04 05 07 90 00 00 00 00 00 00 01")));
            Assert.Null(query.GetReplyAddres(Lon.Bytes("80 21 00 04 0B 01 02 03 04 05 07 90 00 00 00 00 00 00 01")));
        }

        [Fact]
        public void QueryConfigDataGivesTheByteAfterTheReplyHeader()
        {
            // Only the single byte after the five-byte header is returned, for the one byte asked
            // for at offset 24.
            Assert.Equal(new byte[] { 0x0C }, new QueryConfigData(Lon.Node(), 24, false).GetReplyData(Lon.Bytes("80 2D 00 03 05 0C")));
        }

        [Fact]
        public void MessageParsesAReadReply()
        {
            // A first byte of 83 gives REQUEST with subnet/node addressing. The payload is
            // whatever follows the first nine bytes.
            var message = new Message(Lon.Bytes("83 09 00 03 05 00 00 10 01 AA BB"));
            Assert.Equal(AddresType.SubnetNode, message.TypeAddres);
            Assert.Equal(ServiceType.REQUEST, message.TypeService);
            Assert.Equal(3, message.Address.SegmentAddres);
            Assert.Equal(5, message.Address.NodeAddres);
            Assert.Equal("AA BB", Lon.Hex(message.Data));
        }

        /// <summary>
        /// Row 1: 81 gives UNACKD_RPT with tag addressing and the payload after five bytes. Row 2:
        /// a read reply ending 05 yields no payload. Rows 3 and 4: a first byte without the top
        /// bit, or a single byte, leaves both enums at 0.
        /// </summary>
        [Theory]
        [InlineData("81 2D 08 03 00 0C 0D", AddresType.Tag, ServiceType.UNACKD_RPT, "0C 0D")]
        [InlineData("80 09 00 03 05 00 00 10 05 AA", AddresType.SubnetNode, ServiceType.ACKN, "null")]
        [InlineData("00 2D 08 03 00 0C", (AddresType)0, ServiceType.ACKN, "null")]
        [InlineData("10", (AddresType)0, ServiceType.ACKN, "null")]
        public void MessageTakesThePayloadAfterTheHeaderOrNone(string reply, AddresType addresType, ServiceType service, string data)
        {
            var message = new Message(Lon.Bytes(reply));
            Assert.Equal(addresType, message.TypeAddres);
            Assert.Equal(service, message.TypeService);
            Assert.Equal(data, Lon.Hex(message.Data));
        }

        [Fact]
        public void PacketUtilsReadsNidAndPidOfANidReply()
        {
            var reply = Lon.Bytes("80 2D 00 03 05 01 02 03 04 05 06 00 00 00 00 00 00 00 90 00 00 00 00 00 00 02");
            // In this 26-byte reply, the NID follows the five header bytes and the PID is the last
            // eight bytes. Dropping one byte makes the method return null.
            var address = PacketUtils.GetNidFromLonReplyArray(reply);
            Assert.Equal(Lon.Nid, address.Nid);
            Assert.Equal("90 00 00 00 00 00 00 02", Lon.Hex(address.GetPID()));
            Assert.Null(PacketUtils.GetNidFromLonReplyArray(reply.Take(reply.Length - 1).ToArray()));
        }

        [Fact]
        public void LonTransportFramesAPayload()
        {
            // The two-byte payload is expected inside the frame D9 02 04 … DC.
            Assert.Equal("D9 02 04 01 02 DC", Lon.Hex(LonTransport.ToLonData(new byte[] { 0x01, 0x02 })));
        }

        /// <summary>
        /// A frame passes only with start byte 9D, the right length byte and a correct XOR. The
        /// third byte 81 sets encryptionMode only when checkEncryption is on. A status byte of 05
        /// fails with error 5. Every other row, successful ones included, reports lastError 4.
        /// </summary>
        [Theory]
        [InlineData("9D 02 81 AA BB", 0, true, true, true, 4)]
        [InlineData("9D 02 80 AA BB", 0, true, true, false, 4)]
        [InlineData("9D 02 81 AA BB", 0, false, true, false, 4)]
        [InlineData("9D 02 05 AA BB", 0, false, false, false, 5)]
        [InlineData("9D 02 81 AA BB", 0x01, false, false, false, 4)]
        [InlineData("9D 03 81 AA BB", 0, false, false, false, 4)]
        [InlineData("D9 02 81 AA BB", 0, false, false, false, 4)]
        public void LonTransportChecksAReply(string frame, byte spoilXor, bool checkEncryption, bool ok, bool encrypted, int error)
        {
            var body = Lon.Bytes(frame);
            // The XOR of the whole body is appended as the last byte. A spoilXor of 0x01 flips its
            // low bit so the checksum no longer matches.
            var data = body.Concat(new[] { (byte)(LonTransport.GetXOR(body, body.Length) ^ spoilXor) }).ToArray();
            Assert.Equal(ok, LonTransport.CheckReply(data, data.Length, checkEncryption, out var lastError, out var encryptionMode));
            Assert.Equal(encrypted, encryptionMode);
            Assert.Equal(error, lastError);
            if (ok)
            {
                // The payload is what lies between the three-byte frame head and the closing
                // checksum.
                Assert.Equal("AA BB", Lon.Hex(LonTransport.GetDataFromLonReply(data)));
            }
        }
    }

    /// <summary>
    /// Address-table entries pack several small fields into shared bytes of a five-byte map.
    /// </summary>
    public class LonAddressTableTests
    {
        [Fact]
        public void EntriesPutTheirFieldsIntoTheMap()
        {
            // Domain 1 with Backlog 8 packs into 88, and Rpt_timer 5 with Retry 3 packs into 53.
            // For the group entry, Type 1 with GrSize 1 gives 81, and Rcv_timer 1 with Tx_timer 5
            // gives 15. For the snode entry, Domain 1 with Node 5 gives 85.
            var bcast = new SendBcast { Type = 3, Domain = 1, Backlog = 8, Rpt_timer = 5, Retry = 3, Tx_timer = 9, Subnet = 4 };
            Assert.Equal("03 88 53 09 04", Lon.Hex(bcast.GetMap()));
            var group = new SendGroup { Type = 1, GrSize = 1, Member = 2, Group = 4, Retry = 2, Rpt_timer = 5, Rcv_timer = 1, Tx_timer = 5 };
            Assert.Equal("81 02 52 15 04", Lon.Hex(group.GetMap()));
            var snode = new SendSnode { Type = 1, Domain = 1, Node = 5, Rpt_timer = 5, Retry = 3, Tx_timer = 9, Subnet = 4 };
            Assert.Equal("01 85 53 09 04", Lon.Hex(snode.GetMap()));
        }

        [Fact]
        public void AMapReadBackIsKeptAndAFieldChangesOnlyItsBits()
        {
            var snode = new SendSnode();
            // Setting Node to 0x86 changes only the low seven bits of byte 2 (05 → 06), so the top
            // bit read back stays 0. Rpt_timer 0 clears only the high half of byte 3 (53 → 03).
            snode.SetMap(Lon.Bytes("01 05 53 09 04"));
            Assert.Equal("01 05 53 09 04", Lon.Hex(snode.GetMap()));
            snode.Node = 0x86;
            snode.Rpt_timer = 0;
            Assert.Equal("01 06 03 09 04", Lon.Hex(snode.GetMap()));
        }

        /// <summary>
        /// The index byte follows the five header bytes, and the map that follows depends on it.
        /// Index 0 gives a broadcast entry, 1 a subnet/node entry, and 2 a group entry (81 00 52 15
        /// 03), or 00 00 53 09 00 when isKsg is false. Index 8 gives five zero bytes.
        /// </summary>
        [Theory]
        [InlineData(0, true, "03 66 60 03 05 00 03 08 53 09 00")]
        [InlineData(1, true, "03 66 60 03 05 01 01 01 53 09 03")]
        [InlineData(2, true, "03 66 60 03 05 02 81 00 52 15 03")]
        [InlineData(2, false, "03 66 60 03 05 02 00 00 53 09 00")]
        [InlineData(8, true, "03 66 60 03 05 08 00 00 00 00 00")]
        public void UpdateAddressSendsTheEntryForItsIndex(byte index, bool isKsg, string expected)
        {
            Assert.Equal(expected, Lon.Hex(new UpdateAddress(Lon.Node(), index, isKsg, false).GetData()));
        }

        [Fact]
        public void UpdateAddressAlsoWritesTheAdaptersOwnTableAndAChosenNode()
        {
            // The three-argument constructor builds the local form, 16 followed by the index and
            // the map. Passing node 9 puts 09 into the subnet/node entry in place of 01.
            Assert.Equal("16 02 81 00 52 15 03", Lon.Hex(new UpdateAddress(Lon.Node(), 2, false).GetData()));
            Assert.Equal("03 66 60 03 05 01 01 09 53 09 03", Lon.Hex(new UpdateAddress(Lon.Node(), 1, (byte)9, false).GetData()));
        }
    }

    /// <summary>
    /// The checker reads an identity byte at controller RAM offset 0, then a per-node record whose
    /// first byte's top bit marks the node offline.
    /// </summary>
    public class QuickLonCheckerTests
    {
        /// <summary>
        /// The adapter a caller hands in: one segment controller whose RAM holds the identity byte
        /// and the node table; it serves RAM reads only, like the OpenLDV adapter.
        /// </summary>
        private sealed class ControllerAdapter : IAdapter
        {
            /// <summary>
            /// Setting this to null makes every read return null, which the tests treat as a
            /// controller that does not answer.
            /// </summary>
            public byte[] Ram = new byte[1024];
            /// <summary>
            /// Each read is logged as node:offset+size, so tests can assert which reads happened
            /// and how many.
            /// </summary>
            public readonly List<string> Reads = new List<string>();

            public BaseMessage Read(IAddres addres, int size, int offset, AdapterMemoryOperations operation)
            {
                Reads.Add($"{addres.NodeAddres}:{offset}+{size}");
                // Only RAM reads addressed to node 1 are served; all others return null.
                if (operation != AdapterMemoryOperations.RAM || addres.NodeAddres != 1 || Ram == null)
                {
                    return null;
                }
                // A read past the end of Ram returns fewer bytes while Length still reports size.
                // With a 20-byte Ram, a read at offset 24 gets empty Data.
                return new BaseMessage { Address = addres, Data = Ram.Skip(offset).Take(size).ToArray(), Length = size };
            }

            /// <summary>
            /// Members the checker is not expected to use throw NotSupportedException, so an
            /// unexpected call fails the test.
            /// </summary>
            public AdapterDescription Description => throw new NotSupportedException();
            public void Dispose() { }
            public List<string> EnumDevice() => throw new NotSupportedException();
            public IntPtr GetHPort() => throw new NotSupportedException();
            public bool HasLon() => true;
            public bool HasNid() => true;
            public bool IsOpen() => true;
            public void Open(string name) => throw new NotSupportedException();
            public void OpenWithAddress(string name, IAddres addres, byte[] key) => throw new NotSupportedException();
            public void Close() { }
            public int GetRevision(int revision) => throw new NotSupportedException();
            public int GetVersion() => throw new NotSupportedException();
            public string GetInterfaceName() => throw new NotSupportedException();
            public AdapterTypesEnum GetAdapterType() => AdapterTypesEnum.Lon;
            public bool SwitchEncript(IAddres address, byte[] newKey, bool setAutMode, bool reset) => throw new NotSupportedException();
            public void SetDelegate(FindDeviceDelegate findDelegate) => throw new NotSupportedException();
            public void DeleteDelegate(FindDeviceDelegate findDelegate) => throw new NotSupportedException();
            public bool Subscribe() => throw new NotSupportedException();
            public bool Unsubscribe() => throw new NotSupportedException();
            public bool Write(IAddres addres, byte[] data, int size, int offset, AdapterMemoryOperations operation) => throw new NotSupportedException();
            public bool MemSet(IAddres address, int offset, short size, byte mask) => throw new NotSupportedException();
            public BaseMessage SetCommand(IAddres addres, int command, byte[] data, int size) => throw new NotSupportedException();
            public BaseMessage ReadWriteBrasletData(IAddres addres, int command, byte[] data, int size) => throw new NotSupportedException();
            public bool UpdateAddress(IAddres destinationAddress, bool isKsg) => throw new NotSupportedException();
            public bool UpdateAddressByIndex(IAddres destinationAddress, int index, int address) => throw new NotSupportedException();
            public bool LeaveDomain(IAddres destinationAddress) => throw new NotSupportedException();
            public IAddres QueryDomain(IAddres address, int index) => throw new NotSupportedException();
            public bool UpdateDomain(IAddres destinationAddress, IAddres newAddress) => throw new NotSupportedException();
            public IAddres FindDevice(IAddres addres) => throw new NotSupportedException();
            public IAddres GetAdapterNid() => throw new NotSupportedException();
            public IAddres GetNid(IAddres address) => throw new NotSupportedException();
            public IAddres GetAddress() => throw new NotSupportedException();
            public void SetAddress(IAddres address) => throw new NotSupportedException();
            public void Wink(IAddres address) => throw new NotSupportedException();
            public bool Reset(IAddres addres) => throw new NotSupportedException();
            public bool SetNodeMode(IAddres address, byte mode, byte state) => throw new NotSupportedException();
            public BaseMessage QueryStatus(IAddres address) => throw new NotSupportedException();
            public bool ChecksumRecalculate(IAddres address) => throw new NotSupportedException();
            public bool ClearStatus(IAddres address) => throw new NotSupportedException();
            public IRetrieveStatus GetStatistics() => throw new NotSupportedException();
            public BaseMessage QueryConfigData(IAddres address) => throw new NotSupportedException();
            public bool OpeningCaseBEV() => false;
            public bool IsBusy(int timeout) => false;
        }

        /// <summary>
        /// Identity values at RAM offset 0. Per the theory rows, Panel2Pro (like 0x1C and 0xB6)
        /// gives 8-byte records and Rropi gives 5-byte records.
        /// </summary>
        private const byte Panel2Pro = 0x5C;
        private const byte Rropi = 0x36;

        private static IAddres Node(int node)
        {
            return new LonAddress(new byte[] { 0x11 }, 1, 3, node);
        }

        [Fact]
        public void ANodeWithAClearRecordIsOnlineAndRemembered()
        {
            var adapter = new ControllerAdapter();
            adapter.Ram[0] = Panel2Pro;
            adapter.Ram[24] = 0x01;
            var checker = new QuickLonDeviceOnlineCachedChecker(adapter);
            var address = Node(3);

            // The first call reads the identity byte (1:0+1), then node 3's record at 3 × 8 = 24.
            // Its first byte 0x01 has the top bit clear, so the node is online. The second call,
            // with a new address object, is answered from the cache with no read.
            Assert.True(checker.IsOnline(address));
            Assert.True(checker.IsOnline(Node(3)));
            Assert.Equal(new[] { "1:0+1", "1:24+8" }, adapter.Reads);
            // The caller's address object is left unchanged.
            Assert.Equal(3, address.NodeAddres);
        }

        [Fact]
        public void TheControllerAndNodeZeroAreOnlineWithoutARead()
        {
            var adapter = new ControllerAdapter();
            var checker = new QuickLonDeviceOnlineCachedChecker(adapter);
            // Node 1, the controller itself, counts as online without any read, even though RAM is
            // all zero.
            Assert.True(checker.IsOnline(Node(1)));
            var byNid = Node(0);
            // Node 0 with a NID set also needs no read.
            byNid.Nid = Lon.Nid;
            Assert.True(checker.IsOnline(byNid));
            Assert.Empty(adapter.Reads);

            // A node configured through its Neuron ID a moment ago counts as online at its new address.
            var configured = Node(7);
            // The clone shows the match is on NID content, not on the same array instance.
            configured.Nid = (byte[])Lon.Nid.Clone();
            Assert.True(checker.IsOnline(configured));
            Assert.Empty(adapter.Reads);
        }

        [Theory]
        [InlineData(Panel2Pro, 8, 0x80, false)]
        [InlineData(0x1C, 8, 0x00, true)]
        [InlineData(0xB6, 8, 0xFF, false)]
        [InlineData(Rropi, 5, 0x80, false)]
        [InlineData(Rropi, 5, 0x7F, true)]
        public void TheRecordSizeFollowsTheControllerAndTheTopBitSaysOffline(byte identity, int recordSize, byte first, bool online)
        {
            var adapter = new ControllerAdapter();
            adapter.Ram[0] = identity;
            // A record sits at node × record size: node 4 gives 32 for 8-byte records and 20 for
            // 5-byte ones. A first byte of 0x80 or 0xFF means offline; 0x00 or 0x7F means online.
            adapter.Ram[4 * recordSize] = first;
            var checker = new QuickLonDeviceOnlineCachedChecker(adapter);
            Assert.Equal(online, checker.IsOnline(Node(4)));
            // The last read is the record itself, exactly recordSize bytes long.
            Assert.Equal($"1:{4 * recordSize}+{recordSize}", adapter.Reads.Last());
        }

        [Fact]
        public void AnOfflineAnswerIsNotRemembered()
        {
            var adapter = new ControllerAdapter();
            adapter.Ram[0] = Panel2Pro;
            // Node 5's record is at 5 × 8 = 40. Its first byte is set offline here and cleared
            // later.
            adapter.Ram[40] = 0x80;
            adapter.Ram[41] = 0x01;
            var checker = new QuickLonDeviceOnlineCachedChecker(adapter);
            Assert.False(checker.IsOnline(Node(5)));
            adapter.Ram[40] = 0x00;
            Assert.True(checker.IsOnline(Node(5)));
            // One identity read plus two record reads: the offline answer was not cached, so the
            // second call read the record again.
            Assert.Equal(3, adapter.Reads.Count);
        }

        [Theory]
        [InlineData((byte)0x01)]
        [InlineData(null)]
        public void AnUnknownOrSilentControllerSwitchesTheCheckOff(byte? identity)
        {
            // An unknown identity (0x01) or no answer at all switches the check off. Every node
            // then counts as online after only the single identity read.
            var adapter = new ControllerAdapter();
            if (identity == null)
            {
                adapter.Ram = null;
            }
            else
            {
                adapter.Ram[0] = identity.Value;
            }
            var checker = new QuickLonDeviceOnlineCachedChecker(adapter);
            Assert.True(checker.IsOnline(Node(4)));
            Assert.True(checker.IsOnline(Node(6)));
            Assert.Single(adapter.Reads);
        }

        [Fact]
        public void AMissingRecordIsAReadError()
        {
            var adapter = new ControllerAdapter();
            adapter.Ram = new byte[20];
            adapter.Ram[0] = Panel2Pro;
            var checker = new QuickLonDeviceOnlineCachedChecker(adapter);
            // The record at 24 lies beyond the 20-byte RAM, so the short read must raise
            // ReadAdapterException instead of counting as online or offline.
            Assert.Throws<ReadAdapterException>(() => checker.IsOnline(Node(3)));
        }

        [Fact]
        public void TimedEntriesExpireAfterTheirTimeToLive()
        {
            // An entry with TimeToLive 100 is gone after a 150 ms sleep, so the value acts as
            // milliseconds.
            var entries = new TimedConcurrentDictionary<int, string> { TimeToLive = 100 };
            entries.AddOrUpdate(1, k => "added", (k, v) => "updated");
            // On a live key, AddOrUpdate runs the update delegate and returns its value.
            Assert.Equal("updated", entries.AddOrUpdate(1, k => "added", (k, v) => "updated"));
            Assert.True(entries.ContainsKey(1));
            Thread.Sleep(150);
            Assert.False(entries.ContainsKey(1));
            entries.AddOrUpdate(2, k => "added", (k, v) => "updated");
            Thread.Sleep(150);
            // An expired key counts as absent, so AddOrUpdate runs the add delegate again rather
            // than the update one.
            Assert.Equal("added", entries.AddOrUpdate(2, k => "added", (k, v) => "updated"));
        }
    }
}
