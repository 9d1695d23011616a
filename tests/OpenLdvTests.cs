/*
 * Tests LonAdapter over OpenLDVapi against the devices the native ldv32 library exposes on
 * interface LON1, and drives those devices from the network side through the library's exported
 * entry points. Ldv32 wraps those entry points: Restore puts the devices back in their first
 * state, Ask makes a node send a message to the host and polls for the answer, and NodeInfo reads
 * per-node counters. Most tests open through Ldv32.Open, so they start from the same device state.
 * They then call adapter methods and check each result both through the adapter and through the
 * device's own counters. Both test classes share the xUnit collection "ldv32", so xUnit runs them
 * one after the other against the single native state.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BaseAdapter.Exceptions;
using Core;
using ldv;
using Telvanor.WraperOpenLDV;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    /// <summary>
    /// The ldv32 stand-in: what happens on its channel, and its devices back to their first state.
    /// </summary>
    internal static class Ldv32
    {
        /// <summary>
        /// The Neuron ID the interface on LON1 reports. The tests compare GetAdapterNid against it
        /// and pass it to OpenWithAddress as the adapter's own NID, which has to match for that
        /// open to go ahead.
        /// </summary>
        public static readonly byte[] InterfaceNid = { 0x04, 0x21, 0x9C, 0x10, 0x00, 0x01 };

        /// <summary>
        /// Bound by exported name. Ldv32.Open and the OpenWithAddress test call Restore first,
        /// because other tests change domains, keys, modes and memory of the same devices.
        /// </summary>
        [DllImport("ldv32.dll", EntryPoint = "sim_restore")]
        public static extern void Restore();

        /// <summary>
        /// The discovery test expects 0 back for node 1, then waits for the adapter's delegate to
        /// report that node.
        /// </summary>
        [DllImport("ldv32.dll", EntryPoint = "sim_service_pin")]
        public static extern int ServicePin(int node);

        /// <summary>
        /// Queues a message from the node to the host. Ask passes 1 or 0 for request, and a wink
        /// sent with 0 gets no answer.
        /// </summary>
        [DllImport("ldv32.dll", EntryPoint = "sim_node_request")]
        private static extern int NodeRequest(int node, int request, byte[] data, int length);

        /// <summary>
        /// Ask reads this as the length of the answer copied into reply, with a negative value
        /// meaning no answer has come yet.
        /// </summary>
        [DllImport("ldv32.dll", EntryPoint = "sim_node_reply")]
        private static extern int NodeReply(int node, byte[] reply, int size);

        /// <summary>
        /// Node n sends the message to the host; returns the host's answer, or null when none
        /// comes within a second.
        /// </summary>
        public static byte[] Ask(int node, bool request, params byte[] message)
        {
            // A negative result means the message was not queued, so the test fails here rather
            // than waiting a second for an answer that cannot come.
            Assert.True(NodeRequest(node, request ? 1 : 0, message, message.Length) >= 0);
            // The 256-byte buffer is the size passed to NodeReply. Take(length) trims it, so a
            // zero-length answer comes back as an empty array, not null.
            var reply = new byte[256];
            // 100 polls with 10 ms sleeps bound the wait to about one second. The first
            // non-negative length ends the loop, so a quick answer returns at once.
            for (var i = 0; i < 100; i++)
            {
                var length = NodeReply(node, reply, reply.Length);
                if (length >= 0)
                {
                    return reply.Take(length).ToArray();
                }
                Thread.Sleep(10);
            }
            // Null only after all 100 polls came back negative; the tests read this as "no
            // answer", e.g. for a wink sent without request.
            return null;
        }

        [DllImport("ldv32.dll", EntryPoint = "sim_node_info")]
        private static extern int NodeInfo(int node, int what);

        [DllImport("ldv32.dll", EntryPoint = "sim_channel_traffic")]
        public static extern void ChannelTraffic(int packets);

        /// <summary>
        /// NodeInfo's second argument picks the value: 0 gives winks, 1 gives resets and 3 gives
        /// the node state. Tests use these to check a command's effect on the device itself, not
        /// only the adapter's return value.
        /// </summary>
        public static int Winks(int node) => NodeInfo(node, 0);

        public static int Resets(int node) => NodeInfo(node, 1);

        public static int State(int node) => NodeInfo(node, 3);

        /// <summary>
        /// Node n of the stand-in: subnet 1, node 4 + n of the one-byte domain 01.
        /// </summary>
        public static LonAddress Node(int node)
        {
            // Domain bytes 01 with length 1, subnet 1 and node 4 + n. Node(1) is node 5, which
            // QueryDomain reads back in DomainTableOfANode, and Node(9) is node 13, which no test
            // finds answering.
            return new LonAddress(new byte[] { 0x01 }, 1, 1, 4 + node);
        }

        /// <summary>
        /// The devices in their first state and an adapter opened on LON1.
        /// </summary>
        public static LonAdapter Open()
        {
            // Restore runs before the adapter exists, so the open sees the devices' first state.
            // The caller owns the returned adapter and disposes it with using.
            Restore();
            var adapter = new LonAdapter(new OpenLDVapi());
            adapter.Open("LON1");
            return adapter;
        }
    }

    /// <summary>
    /// Sharing the collection name with OpenLdvToolsTests makes xUnit run the two classes one after
    /// the other instead of in parallel, since both use the one native ldv32 state.
    /// </summary>
    [Collection("ldv32")]
    public class OpenLdvTests
    {
        [Fact]
        public void OpenReadsTheInterfaceDomainAndOpensAgainAfterClose()
        {
            using (var adapter = Ldv32.Open())
            {
                // The interface came with an empty domain: it now has the one-byte domain 01.
                var address = adapter.GetAddress();
                Assert.True(adapter.IsOpen());
                // DomenLenght is cast to byte so that domain byte 0, domain length, subnet and
                // node fit one byte array for a single comparison.
                Assert.Equal(new byte[] { 0x01, 1, 1, 127 }, new[] { address.DomenID[0], (byte)address.DomenLenght, address.SegmentAddres, address.NodeAddres });
                Assert.Equal("LON1", adapter.Description.ConnectionString);

                // Close followed by Open on the same object checks that the adapter can be reused.
                // The second open must read the same domain and NID again.
                adapter.Close();
                Assert.False(adapter.IsOpen());

                adapter.Open("LON1");
                Assert.True(adapter.IsOpen());
                Assert.Equal(0x01, adapter.GetAddress().DomenID[0]);
                Assert.Equal(Ldv32.InterfaceNid, adapter.GetAdapterNid().GetNID());
                adapter.Close();
            }
        }

        [Fact]
        public void OpenFailsForAnUnknownInterfaceAndEnumListsTheKnownOnes()
        {
            using (var adapter = new LonAdapter(new OpenLDVapi()))
            {
                // EnumDevice works on an adapter that was never opened and lists only LON1. LON2
                // is therefore unknown, so Open throws and IsOpen stays false.
                Assert.Equal(new[] { "LON1" }, adapter.EnumDevice());
                Assert.Throws<OpenAdapterException>(() => adapter.Open("LON2"));
                Assert.False(adapter.IsOpen());
            }
        }

        [Fact]
        public void OpenWithAddressChecksTheNidAndRewritesADifferentDomain()
        {
            // This test opens through OpenWithAddress, so it calls Restore itself rather than
            // Ldv32.Open, which would open the adapter first.
            Ldv32.Restore();
            using (var adapter = new LonAdapter(new OpenLDVapi()))
            {
                var stranger = new LonAddress(new byte[] { 0x22 }, 1, 1, 127);
                stranger.SetNID(new byte[] { 1, 2, 3, 4, 5, 6 });
                // The stranger's NID differs from Ldv32.InterfaceNid, so the open is refused with
                // ReplaceAdapterException.
                Assert.Throws<ReplaceAdapterException>(() => adapter.OpenWithAddress("LON1", stranger, null));
                // Close runs even though the open failed, so the next OpenWithAddress starts from
                // a closed adapter.
                adapter.Close();

                var own = new LonAddress(new byte[] { 0x22 }, 1, 2, 100);
                own.SetNID(Ldv32.InterfaceNid);
                // With the interface's own NID the open passes, and the domain becomes 0x22 with
                // subnet 2 and node 100. The six-byte array goes in as the key argument.
                adapter.OpenWithAddress("LON1", own, new byte[] { 1, 2, 3, 4, 5, 6 });
                var address = adapter.GetAddress();
                Assert.Equal(new byte[] { 0x22, 2, 100 }, new[] { address.DomenID[0], address.SegmentAddres, address.NodeAddres });
                adapter.Close();

                // The interface keeps the rewritten domain.
                adapter.Open("LON1");
                address = adapter.GetAddress();
                Assert.Equal(new byte[] { 0x22, 2, 100 }, new[] { address.DomenID[0], address.SegmentAddres, address.NodeAddres });
                adapter.Close();
            }
        }

        [Fact]
        public void ServicePinReachesTheDelegateUntilItIsDeleted()
        {
            using (var adapter = Ldv32.Open())
            {
                // BlockingCollection lets the test wait on TryTake, with a timeout, for a callback
                // that arrives asynchronously.
                var found = new BlockingCollection<string>();
                // Each report becomes the NID string, a space and the program ID as dash-separated
                // hex, so one string comparison checks both.
                FindDeviceDelegate handler = (nid, id, program) => found.Add(nid + " " + BitConverter.ToString(program));
                adapter.SetDelegate(handler);
                // Opened again while its pump is paused, the adapter pumps again.
                adapter.NiPauseMessagePump();
                adapter.Open("LON1");

                Assert.Equal(0, Ldv32.ServicePin(1));
                // TryTake returns false after 2000 ms without a report, which fails the test
                // instead of hanging it.
                Assert.True(found.TryTake(out var device, 2000));
                // Node 1's NID ends in 05, the same NID FindDeviceAndNeuronIds reads for Node(1)
                // by address; its program ID ends in 01.
                Assert.Equal("04:21:9C:10:00:05 90-00-01-0A-17-04-04-01", device);

                // DeleteDelegate gets the same handler instance that was set, so node 2's pin must
                // leave found empty.
                adapter.DeleteDelegate(handler);
                Ldv32.ServicePin(2);
                // The pump handles messages in order: once this request is answered, the pin was seen.
                Assert.NotNull(Ldv32.Ask(3, true, 0x70));
                Assert.Empty(found);
                adapter.Close();
            }
        }

        [Fact]
        public void RequestsToTheHostGetSuccessOrFailureWithTheirTag()
        {
            using (var adapter = Ldv32.Open())
            {
                // The set node mode pair shows the rule: a success answer is the request code less
                // 0x40 (0x6C gives 0x2C), and a failure answer is the code less 0x60 (0x6C gives
                // 0x0C). By that rule the wink succeeds, while the NV configuration and SI
                // requests below are answered with failure, each still carrying its own code.
                Assert.Equal(new byte[] { 0x30 }, Ldv32.Ask(1, true, 0x70));             // wink
                Assert.Equal(new byte[] { 0x2C }, Ldv32.Ask(2, true, 0x6C, 0x00));       // set node mode: offline
                Assert.Equal(new byte[] { 0x2C }, Ldv32.Ask(2, true, 0x6C, 0x01));       // online
                Assert.Equal(new byte[] { 0x0C }, Ldv32.Ask(2, true, 0x6C, 0x09));       // no such mode
                Assert.Equal(new byte[] { 0x08 }, Ldv32.Ask(3, true, 0x68, 0x00, 0x00)); // query NV config: no NVs
                Assert.Equal(new byte[] { 0x0B }, Ldv32.Ask(3, true, 0x6B, 0x00, 0x00)); // update NV config
                Assert.Equal(new byte[] { 0x12 }, Ldv32.Ask(1, true, 0x72, 0x00, 0x00, 0x10)); // query SI

                // A wink that is not a request gets no answer.
                Assert.Null(Ldv32.Ask(1, false, 0x70));
                adapter.Close();
            }
        }

        [Fact]
        public unsafe void DispatchPassesOverUnacknowledgedLostAndCompletionPackets()
        {
            // The adapter is never opened. NiDispatch is called directly with a hand-built buffer,
            // so no device traffic is involved.
            using (var adapter = new LonAdapter(new OpenLDVapi()))
            {
                // Code 0x74 (query binding) is not handled: only a packet that is passed over
                // reports success.
                Func<byte, byte, bool> dispatch = (q, hdr1) =>
                {
                    var msg = default(ExpAppBuffer);
                    msg.q = q;
                    msg.msg_hdr0 = 0x60;
                    msg.msg_hdr1 = hdr1;
                    msg.data.code = LonFunctionCode.QUERY_BINDING;
                    // msg lives on the lambda's stack frame, so the pointer is valid only until
                    // the lambda returns; taking its address is why the method is unsafe.
                    return adapter.NiDispatch(&msg);
                };

                // With q 0x18 and address mode 0 the packet is not passed over, so the unhandled
                // QUERY_BINDING code makes NiDispatch return false.
                Assert.False(dispatch(0x18, 0x00));
                // The packet type is ORed into q together with 0x10. An unacknowledged request or
                // a lost application buffer is passed over and reports true despite the unhandled
                // code.
                Assert.True(dispatch(0x10 | LDVPackType.LDVPackTypeUnackReq, 0x00));
                Assert.True(dispatch(0x10 | LDVPackType.LDVPackTypeApplBufLost, 0x00));
                // The address mode sits in the upper four bits of msg_hdr1, hence the shift by 4.
                // With the Frequence mode the packet is passed over even though q is the 0x18 of
                // the failing case.
                Assert.True(dispatch(0x18, LDVAddressModeType.LDVAdrmFrequence << 4));
            }
        }
    }

    /// <summary>
    /// Shares the "ldv32" collection with OpenLdvTests. Each test opens through Ldv32.Open, so
    /// domain, key, mode and memory changes made by one test do not reach the next.
    /// </summary>
    [Collection("ldv32")]
    public class OpenLdvToolsTests
    {
        /// <summary>
        /// Eight memory kinds. Each one is written with its own index as the first byte, which
        /// shows they do not share storage: a shared area would read back the last index written,
        /// not its own.
        /// </summary>
        private static readonly AdapterMemoryOperations[] Memories =
        {
            AdapterMemoryOperations.RAM, AdapterMemoryOperations.ROM, AdapterMemoryOperations.EXT_RAM, AdapterMemoryOperations.EXT_ROM,
            AdapterMemoryOperations.RF_INT_RAM, AdapterMemoryOperations.RF_INT_ROM, AdapterMemoryOperations.RF_EXT_RAM, AdapterMemoryOperations.RF_EXT_ROM
        };

        [Fact]
        public void WriteAndReadEachMemoryOfANode()
        {
            using (var adapter = Ldv32.Open())
            {
                var node = Ldv32.Node(1);
                for (var i = 0; i < Memories.Length; i++)
                {
                    // All eight writes go to offset 0x100 of node 5 and must be acknowledged
                    // before any read starts.
                    Assert.True(adapter.Write(node, new byte[] { (byte)i, 0xA5 }, 2, 0x100, Memories[i]));
                }
                for (var i = 0; i < Memories.Length; i++)
                {
                    Assert.Equal(new byte[] { (byte)i, 0xA5 }, adapter.Read(node, 2, 0x100, Memories[i]).Data);
                }

                Assert.True(adapter.Write(node, new byte[] { 1, 2 }, 2, 0x10, AdapterMemoryOperations.SNVT_MEMORY));
                // SNVT_MEMORY accepts a write, but BINDING is refused both ways: false for the
                // write and null for the read.
                Assert.False(adapter.Write(node, new byte[] { 1, 2 }, 2, 0x10, AdapterMemoryOperations.BINDING));
                Assert.Null(adapter.Read(node, 2, 0x10, AdapterMemoryOperations.BINDING));
                // Past the end of the memory the device does not answer.
                Assert.Null(adapter.Read(node, 16, 4090, AdapterMemoryOperations.RAM));
                adapter.Close();
            }
        }

        [Fact]
        public void DirectMemoryCallsFillAndConfiguration()
        {
            using (var adapter = Ldv32.Open())
            {
                var node = Ldv32.Node(2);
                // The write list and the read list name the eight direct calls in the same order,
                // so write i and read i target the same memory. The data {0x40, i} then shows that
                // each pair reaches its own storage, the same check as the Memories loop but
                // without AdapterMemoryOperations.
                var writes = new Func<byte[], bool>[]
                {
                    d => adapter.WriteROM(node, d, 2, 8), d => adapter.WriteExtROM(node, d, 2, 8), d => adapter.WriteRfROM(node, d, 2, 8),
                    d => adapter.WriteRfRAM(node, d, 2, 8), d => adapter.WriteRfExtROM(node, d, 2, 8), d => adapter.WriteRfExtRAM(node, d, 2, 8),
                    d => adapter.WriteRAM(node, d, 2, 8), d => adapter.WriteExtRAM(node, d, 2, 8)
                };
                var reads = new Func<BaseMessage>[]
                {
                    () => adapter.ReadROM(node, 2, 8), () => adapter.ReadExtROM(node, 2, 8), () => adapter.ReadRfROM(node, 2, 8),
                    () => adapter.ReadRfRAM(node, 2, 8), () => adapter.ReadRfExtROM(node, 2, 8), () => adapter.ReadRfExtRAM(node, 2, 8),
                    () => adapter.ReadRAM(node, 2, 8), () => adapter.ReadExtRAM(node, 2, 8)
                };
                for (var i = 0; i < writes.Length; i++)
                {
                    Assert.True(writes[i](new byte[] { 0x40, (byte)i }));
                }
                for (var i = 0; i < reads.Length; i++)
                {
                    Assert.Equal(new byte[] { 0x40, (byte)i }, reads[i]().Data);
                }
                // Write with RAM and with EXT_RAM must land where ReadRAM and ReadExtRAM look,
                // replacing the values the loops wrote at offset 8.
                Assert.True(adapter.Write(node, new byte[] { 7, 7 }, 2, 8, AdapterMemoryOperations.RAM));
                Assert.Equal(new byte[] { 7, 7 }, adapter.ReadRAM(node, 2, 8).Data);
                Assert.True(adapter.Write(node, new byte[] { 6, 6 }, 2, 8, AdapterMemoryOperations.EXT_RAM));
                Assert.Equal(new byte[] { 6, 6 }, adapter.ReadExtRAM(node, 2, 8).Data);

                // The fill covers 3 bytes from 0x20 in the memory ReadExtROM reads. The 5-byte
                // read from 0x1F shows 0x1F and 0x23 untouched, so exactly 0x20 to 0x22 hold 0x5A.
                Assert.True(adapter.MemSet(node, 0x20, 3, 0x5A));
                Assert.Equal(new byte[] { 0, 0x5A, 0x5A, 0x5A, 0 }, adapter.ReadExtROM(node, 5, 0x1F).Data);

                // Node 6 answers with 25 bytes of configuration; node 13 does not answer, which
                // gives null.
                Assert.Equal(25, adapter.QueryConfigData(node).Data.Length);
                Assert.Null(adapter.QueryConfigData(Ldv32.Node(9)));
                adapter.Close();
            }
        }

        [Fact]
        public void DomainTableOfANode()
        {
            using (var adapter = Ldv32.Open())
            {
                // Index 0 of node 5's domain table holds domain 01 of length 1, subnet 1 and node
                // 5, the same values Ldv32.Node(1) addresses.
                var domain = adapter.QueryDomain(Ldv32.Node(1), 0);
                Assert.Equal(new byte[] { 0x01, 1, 1, 5 }, new[] { domain.DomenID[0], (byte)domain.DomenLenght, domain.SegmentAddres, domain.NodeAddres });

                // Addressed by its Neuron ID, the node takes the new address at index 0 and the
                // placeholder domain at index 1.
                var byNid = new LonAddress(new byte[] { 0x01 }, 1, 1, 0);
                // byNid carries node 0 and the NID that FindDeviceAndNeuronIds reads back from
                // Node(1), so it names node 5 by its Neuron ID.
                byNid.SetNID(new byte[] { 0x04, 0x21, 0x9C, 0x10, 0x00, 0x05 });
                var moved = new LonAddress(new byte[] { 0x01 }, 1, 1, 9);
                // The node moves from node 5 to node 9 of the same domain and subnet: the old
                // address then gets no answer and the new one does.
                Assert.True(adapter.UpdateDomain(byNid, moved));
                Assert.Null(adapter.ReadRAM(Ldv32.Node(1), 1, 0));
                Assert.NotNull(adapter.ReadRAM(moved, 1, 0));
                var placeholder = adapter.QueryDomain(moved, 1);
                // DomenID[5] is the sixth domain byte. It is read because the placeholder domain
                // is six bytes long, unlike the one-byte domain at index 0.
                Assert.Equal(new byte[] { 0xFF, 6, 0xFF, 126 }, new[] { placeholder.DomenID[5], (byte)placeholder.DomenLenght, placeholder.SegmentAddres, placeholder.NodeAddres });

                // The domain is checked for the node that leaves, not for the adapter's own address.
                adapter.Wink(new LonAddress(new byte[] { 0x22 }, 1, 1, 5));
                // After the wink to domain 0x22, LeaveDomain on node 6 of domain 01 still
                // succeeds. The device then reports state 2 and answers no reads.
                Assert.True(adapter.LeaveDomain(Ldv32.Node(2)));
                Assert.Equal(2, Ldv32.State(2));
                Assert.Null(adapter.ReadRAM(Ldv32.Node(2), 1, 0));
                adapter.Close();
            }
        }

        [Fact]
        public void AddressTableMakesANodeAGroupMember()
        {
            using (var adapter = Ldv32.Open())
            {
                // Node 1 of a subnet means its group for the fill command.
                var group = new LonAddress(new byte[] { 0x01 }, 1, 1, 1);
                // Before node 7 is a member, the fill to the group fails.
                Assert.False(adapter.MemSet(group, 0x10, 2, 0x77));

                // UpdateAddress with true puts node 7 in the group, so the same fill passes and
                // bytes 0x10 and 0x11 of node 7's memory read back 0x77.
                Assert.True(adapter.UpdateAddress(Ldv32.Node(3), true));
                Assert.True(adapter.MemSet(group, 0x10, 2, 0x77));
                Assert.Equal(new byte[] { 0x77, 0x77 }, adapter.ReadExtROM(Ldv32.Node(3), 2, 0x10).Data);

                // UpdateAddressByIndex with 2 and 3 rewrites node 7's address table so that it no
                // longer acts as a member, and the fill fails again.
                Assert.True(adapter.UpdateAddressByIndex(Ldv32.Node(3), 2, 3));
                Assert.False(adapter.MemSet(group, 0x10, 2, 0x77));
                adapter.Close();
            }
        }

        [Fact]
        public void FindDeviceAndNeuronIds()
        {
            using (var adapter = Ldv32.Open())
            {
                var found = adapter.FindDevice(Ldv32.Node(1));
                Assert.Equal("04-21-9C-10-00-05", BitConverter.ToString(found.GetNID()));
                // FindDevice by address gives node 5's NID together with its subnet 1 and node 5
                // in one answer.
                Assert.Equal(new byte[] { 1, 5 }, new[] { found.SegmentAddres, found.NodeAddres });

                // Node 6's NID and program ID differ from node 5's only in the last byte: 06
                // against 05, and 02 against the 01 the service pin test reports.
                var nid = adapter.GetNid(Ldv32.Node(2));
                Assert.Equal("04-21-9C-10-00-06", BitConverter.ToString(nid.GetNID()));
                Assert.Equal("90-00-01-0A-17-04-04-02", BitConverter.ToString(nid.GetPID()));
                Assert.Equal(Ldv32.InterfaceNid, adapter.GetAdapterNid().GetNID());

                // Node 13 does not answer, so FindDevice gives null rather than an empty address.
                Assert.Null(adapter.FindDevice(Ldv32.Node(9)));
                adapter.Close();
            }
        }

        [Fact]
        public void NodeControlAndStatus()
        {
            using (var adapter = Ldv32.Open())
            {
                var node = Ldv32.Node(1);
                // One wink and then one reset must each show once on the device's own counters.
                adapter.Wink(node);
                Assert.Equal(1, Ldv32.Winks(1));

                Assert.True(adapter.Reset(node));
                Assert.Equal(1, Ldv32.Resets(1));
                // Byte 10 of the status block reads 0x14 after the reset and 0 after ClearStatus.
                Assert.Equal(0x14, adapter.QueryStatus(node).Data[10]);
                Assert.True(adapter.ClearStatus(node));
                Assert.Equal(0, adapter.QueryStatus(node).Data[10]);

                // Offline, the device's application does not answer.
                Assert.True(adapter.SetNodeMode(node, 0, 0));
                Assert.Null(adapter.ReadRAM(node, 1, 0));
                // Mode 1 brings the application back, so the read answers again.
                Assert.True(adapter.SetNodeMode(node, 1, 0));
                Assert.NotNull(adapter.ReadRAM(node, 1, 0));
                // Mode 3 sets the node state to the third argument, which byte 11 of the status
                // then shows as 4; mode 7 is refused with false.
                Assert.True(adapter.SetNodeMode(node, 3, 4));
                Assert.Equal(4, adapter.QueryStatus(node).Data[11]);
                Assert.False(adapter.SetNodeMode(node, 7, 0));

                Assert.True(adapter.ChecksumRecalculate(node));
                // SetCommand with code 0x15 returns a message whose data is the three bytes sent.
                Assert.Equal(new byte[] { 1, 2, 3 }, adapter.SetCommand(node, 0x15, new byte[] { 1, 2, 3 }, 3).Data);
                adapter.Close();
            }
        }

        [Fact]
        public void StatisticsAreClearedPast60000Packets()
        {
            using (var adapter = Ldv32.Open())
            {
                // One answered read is enough to make both the transmitted and the received
                // counters non-zero.
                Assert.NotNull(adapter.ReadRAM(Ldv32.Node(1), 1, 0));
                var before = adapter.GetStatistics();
                Assert.True(before.Layer3Transmitted > 0);
                Assert.True(before.Layer2Received > 0);

                // 60001 packets of channel traffic push the received count past 60000. The
                // GetStatistics call that reports it also clears it, so the next call reads 0.
                Ldv32.ChannelTraffic(60001);
                Assert.True(adapter.GetStatistics().Layer2Received > 60000);
                Assert.Equal(0, adapter.GetStatistics().Layer2Received);
                adapter.Close();
            }
        }

        [Fact]
        public void EncryptionOnAndOff()
        {
            // node is one address object used in both using blocks, so the key SwitchEncript
            // stores on it is still there for the second adapter.
            var key = new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60 };
            var node = Ldv32.Node(1);
            using (var adapter = Ldv32.Open())
            {
                // Switching on stores the key on the address object and resets device 1 exactly
                // once.
                Assert.True(adapter.SwitchEncript(node, key, true, true));
                Assert.Equal(key, node.GetCryptoKey());
                Assert.Equal(1, Ldv32.Resets(1));

                // Changes without the key are refused now, with it they pass.
                Assert.False(adapter.WriteMemory(Ldv32.Node(1), 0, 0x100, 0, new byte[] { 1 }, 1));
                // The keyed address object passes the same write that the fresh Node(1) could not
                // make.
                Assert.True(adapter.WriteMemory(node, 0, 0x100, 0, new byte[] { 1 }, 1));
                adapter.Close();
            }

            // A new adapter on the same interface, opened with the interface's own NID and the
            // same key.
            using (var adapter = new LonAdapter(new OpenLDVapi()))
            {
                // The interface keeps the key: an adapter opened with it works at once.
                var own = new LonAddress(new byte[] { 0x01 }, 1, 1, 127);
                own.SetNID(Ldv32.InterfaceNid);
                adapter.OpenWithAddress("LON1", own, key);
                Assert.True(adapter.WriteMemory(node, 0, 0x100, 0, new byte[] { 2 }, 1));

                // A null key switches encryption off and clears the key on the address, after
                // which a fresh keyless address can write again.
                Assert.True(adapter.SwitchEncript(node, null, true, true));
                Assert.Null(node.GetCryptoKey());
                Assert.True(adapter.WriteMemory(Ldv32.Node(1), 0, 0x100, 0, new byte[] { 3 }, 1));

                // Node 13 does not answer, so switching its encryption throws
                // ChangeEncryptionException rather than returning false.
                Assert.Throws<ChangeEncryptionException>(() => adapter.SwitchEncript(Ldv32.Node(9), key, true, true));
                adapter.Close();
            }
        }

        [Fact]
        public void AFailedDomainCheckGivesNullOrFalse()
        {
            using (var adapter = Ldv32.Open())
            {
                // Declared as IAddres so that every call below receives a typed null.
                IAddres none = null;
                // Each call given the null address returns null or false instead of throwing. Wink
                // returns nothing and only has to not throw.
                Assert.Null(adapter.Read(none, 1, 0, AdapterMemoryOperations.RAM));
                Assert.Null(adapter.ReadRfExtROM(none, 1, 0));
                Assert.Null(adapter.QueryStatus(none));
                Assert.Null(adapter.QueryConfigData(none));
                Assert.Null(adapter.QueryDomain(none, 0));
                Assert.Null(adapter.GetNid(none));
                Assert.Null(adapter.FindDevice(none));
                Assert.Null(adapter.SetCommand(none, 0x15, new byte[1], 1));
                Assert.False(adapter.Write(none, new byte[1], 1, 0, AdapterMemoryOperations.RAM));
                Assert.False(adapter.WriteRfROM(none, new byte[1], 1, 0));
                Assert.False(adapter.MemSet(none, 0, 1, 0));
                Assert.False(adapter.UpdateDomain(none, Ldv32.Node(1)));
                Assert.False(adapter.UpdateAddress(none, true));
                Assert.False(adapter.UpdateAddressByIndex(none, 1, 1));
                Assert.False(adapter.LeaveDomain(none));
                Assert.False(adapter.Reset(none));
                Assert.False(adapter.SetNodeMode(none, 1, 0));
                Assert.False(adapter.ChecksumRecalculate(none));
                Assert.False(adapter.ClearStatus(none));
                adapter.Wink(none);
                adapter.Close();
            }
        }
    }
}
