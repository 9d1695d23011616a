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
        public static readonly byte[] InterfaceNid = { 0x04, 0x21, 0x9C, 0x10, 0x00, 0x01 };

        [DllImport("ldv32.dll", EntryPoint = "sim_restore")]
        public static extern void Restore();

        [DllImport("ldv32.dll", EntryPoint = "sim_service_pin")]
        public static extern int ServicePin(int node);

        [DllImport("ldv32.dll", EntryPoint = "sim_node_request")]
        private static extern int NodeRequest(int node, int request, byte[] data, int length);

        [DllImport("ldv32.dll", EntryPoint = "sim_node_reply")]
        private static extern int NodeReply(int node, byte[] reply, int size);

        /// <summary>
        /// Node n sends the message to the host; returns the host's answer, or null when none
        /// comes within a second.
        /// </summary>
        public static byte[] Ask(int node, bool request, params byte[] message)
        {
            Assert.True(NodeRequest(node, request ? 1 : 0, message, message.Length) >= 0);
            var reply = new byte[256];
            for (var i = 0; i < 100; i++)
            {
                var length = NodeReply(node, reply, reply.Length);
                if (length >= 0)
                {
                    return reply.Take(length).ToArray();
                }
                Thread.Sleep(10);
            }
            return null;
        }

        /// <summary>
        /// The devices in their first state and an adapter opened on LON1.
        /// </summary>
        public static LonAdapter Open()
        {
            Restore();
            var adapter = new LonAdapter(new OpenLDVapi());
            adapter.Open("LON1");
            return adapter;
        }
    }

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
                Assert.Equal(new byte[] { 0x01, 1, 1, 127 }, new[] { address.DomenID[0], (byte)address.DomenLenght, address.SegmentAddres, address.NodeAddres });
                Assert.Equal("LON1", adapter.Description.ConnectionString);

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
                Assert.Equal(new[] { "LON1" }, adapter.EnumDevice());
                Assert.Throws<OpenAdapterException>(() => adapter.Open("LON2"));
                Assert.False(adapter.IsOpen());
            }
        }

        [Fact]
        public void OpenWithAddressChecksTheNidAndRewritesADifferentDomain()
        {
            Ldv32.Restore();
            using (var adapter = new LonAdapter(new OpenLDVapi()))
            {
                var stranger = new LonAddress(new byte[] { 0x22 }, 1, 1, 127);
                stranger.SetNID(new byte[] { 1, 2, 3, 4, 5, 6 });
                Assert.Throws<ReplaceAdapterException>(() => adapter.OpenWithAddress("LON1", stranger, null));
                adapter.Close();

                var own = new LonAddress(new byte[] { 0x22 }, 1, 2, 100);
                own.SetNID(Ldv32.InterfaceNid);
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
                var found = new BlockingCollection<string>();
                FindDeviceDelegate handler = (nid, id, program) => found.Add(nid + " " + BitConverter.ToString(program));
                adapter.SetDelegate(handler);

                Assert.Equal(0, Ldv32.ServicePin(1));
                Assert.True(found.TryTake(out var device, 2000));
                Assert.Equal("04:21:9C:10:00:05 90-00-01-0A-17-04-04-01", device);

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
                Assert.Equal(new byte[] { 0x30 }, Ldv32.Ask(1, true, 0x70));             // wink
                Assert.Equal(new byte[] { 0x2C }, Ldv32.Ask(2, true, 0x6C, 0x00));       // set node mode: offline
                Assert.Equal(new byte[] { 0x2C }, Ldv32.Ask(2, true, 0x6C, 0x01));       // online
                Assert.Equal(new byte[] { 0x0C }, Ldv32.Ask(2, true, 0x6C, 0x09));       // no such mode
                Assert.Equal(new byte[] { 0x08 }, Ldv32.Ask(3, true, 0x68, 0x00, 0x00)); // query NV config: no NVs
                Assert.Equal(new byte[] { 0x0B }, Ldv32.Ask(3, true, 0x6B, 0x00, 0x00)); // update NV config
                Assert.Equal(new byte[] { 0x12 }, Ldv32.Ask(1, true, 0x72, 0x00, 0x00, 0x10)); // query SI

                // A wink that is not a request gets no answer.
                Ldv32.Ask(1, false, 0x70);
                Assert.NotNull(Ldv32.Ask(2, true, 0x70));
                Assert.Null(Ldv32.Ask(1, false, 0x70));
                adapter.Close();
            }
        }

        [Fact]
        public unsafe void DispatchPassesOverUnacknowledgedLostAndCompletionPackets()
        {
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
                    return adapter.NiDispatch(&msg);
                };

                Assert.False(dispatch(0x18, 0x00));
                Assert.True(dispatch(0x10 | LDVPackType.LDVPackTypeUnackReq, 0x00));
                Assert.True(dispatch(0x10 | LDVPackType.LDVPackTypeApplBufLost, 0x00));
                Assert.True(dispatch(0x18, LDVAddressModeType.LDVAdrmFrequence << 4));
            }
        }
    }
}
