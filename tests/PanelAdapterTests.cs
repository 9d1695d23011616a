/*
 * Tests PanelAdapter end to end against a PanelServer started on the loopback address. The tests
 * read and change the server's LonInterface and LonNode objects directly to check each command's
 * effect. PanelRig starts the server, builds a URL carrying the password and port, and opens the
 * adapter on it unless told not to. Disposing the rig disposes the adapter first, then the server.
 * Each test creates its own rig, so no server, port or node state carries from one test to
 * another.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using BaseAdapter.Crypto;
using BaseAdapter.Exceptions;
using BaseLonPackets;
using BaseLonPackets.Packets;
using Core;
using PanelStandIn;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    /// <summary>
    /// A panel stand-in of its own (free ports) and a PanelAdapter opened on it.
    /// </summary>
    internal sealed class PanelRig : IDisposable
    {
        /// <summary>
        /// Eight-byte key. Domain entries keep only its first six bytes, while the interface and
        /// node keys are KeyGenerator.CreateS2Key of all eight, as the encryption tests check.
        /// </summary>
        public static readonly byte[] Key = { 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28 };

        public PanelRig(string scheme = "webi", bool open = true)
        {
            // The password "secret" given here must match the user part of Url: opening with
            // "wrong" in its place fails.
            Panel = new PanelServer(0, 0, "secret", "SN-8");
            Panel.Start();
            Url = $"{scheme}://secret@127.0.0.1:{Panel.EthernetPort}";
            // open: false leaves the adapter closed for tests that call Open or OpenWithAddress
            // themselves.
            if (open)
            {
                Adapter.Open(Url);
            }
        }

        public PanelServer Panel { get; }

        public LonInterface Lon => Panel.Lon;

        /// <summary>
        /// One adapter per rig, created with the rig and disposed by it.
        /// </summary>
        public PanelAdapter Adapter { get; } = new PanelAdapter();

        public string Url { get; }

        /// <summary>
        /// A node of the stand-in's network by its subnet/node address.
        /// </summary>
        public static IAddres Address(int node, byte domain = LonInterface.Domain)
        {
            // Subnet is always LonInterface.Subnet; only the node and, optionally, the domain
            // vary.
            return new LonAddress(domain, LonInterface.Subnet, (byte)node);
        }

        /// <summary>
        /// The node reached by its Neuron ID (node 0), as when it is given a new address.
        /// </summary>
        public static IAddres ByNid(LonNode node)
        {
            // Node 0 plus the node's NID lets commands reach the node by Neuron ID, e.g. to move
            // it with UpdateDomain or to read it after it has left its domain.
            var address = Address(0);
            address.SetNID(node.Nid);
            return address;
        }

        public void Dispose()
        {
            // The adapter is disposed before the server it talks to.
            Adapter.Dispose();
            Panel.Dispose();
        }
    }

    public class PanelAdapterOpenTests
    {
        [Fact]
        public void OpenReadsTheAdaptersDomainTypeAndNid()
        {
            using (var rig = new PanelRig())
            {
                var adapter = rig.Adapter;
                Assert.True(adapter.IsOpen());
                Assert.Equal("Ethernet", adapter.Description.Name);
                // The connection string leaves the password out, while GetInterfaceName returns
                // Url with it.
                Assert.Equal($"webi://127.0.0.1:{rig.Panel.EthernetPort}", adapter.Description.ConnectionString);
                Assert.Equal(rig.Url, adapter.GetInterfaceName());
                // ToString writes the domain in decimal: domain 0x11 is 17, which with subnet 3
                // and node 125 gives "Com 17.3.125".
                Assert.Equal("Com 17.3.125", adapter.GetAddress().ToString());
                Assert.Equal(3, adapter.GetVersion());
                // The NID is the six bytes of the interface's memory starting at
                // LonInterface.ReadOnlyAddress.
                Assert.Equal(rig.Lon.Memory.Skip(LonInterface.ReadOnlyAddress).Take(6), adapter.GetAdapterNid().GetNID());

                // A dropped connection is made again on the next request.
                rig.Panel.DropSessions();
                Assert.NotNull(adapter.GetAdapterNid());

                adapter.Close();
                Assert.False(adapter.IsOpen());
                // After Close, GetAdapterNid gives null instead of reconnecting as it did after
                // the dropped session.
                Assert.Null(adapter.GetAdapterNid());
            }
        }

        [Fact]
        public void OpenFailsWithoutATransportAWrongPasswordOrAnotherAdapterType()
        {
            using (var rig = new PanelRig(open: false))
            {
                using (var adapter = new PanelAdapter())
                {
                    // A usb URL cannot be opened here, so Open throws OpenAdapterException.
                    Assert.Throws<OpenAdapterException>(() => adapter.Open("usb://secret@adapter/"));
                }

                // The wrong password fails to open and leaves IsOpen false.
                Assert.Throws<OpenAdapterException>(() => rig.Adapter.Open(rig.Url.Replace("secret", "wrong")));
                Assert.False(rig.Adapter.IsOpen());

                // Byte 0 of the interface memory holds LonInterface.PanelIdentity, as
                // AdapterRamThroughSetCommand256And512 reads it. Writing another value there makes
                // Open refuse the interface.
                rig.Lon.Memory[0] = 0x36;
                Assert.Throws<OpenAdapterException>(() => rig.Adapter.Open(rig.Url));
            }
        }

        [Fact]
        public void OpenWithAddressRewritesOnlyADifferentDomainAndRefusesAnotherAdapter()
        {
            using (var rig = new PanelRig(open: false))
            {
                var adapter = rig.Adapter;
                // With no NID set and no key, OpenWithAddress writes domain 0x22, subnet 4 and
                // node 100 into the interface's first domain entry, with domain length 1. ToString
                // shows 0x22 as 34.
                adapter.OpenWithAddress(rig.Url, new LonAddress(0x22, 4, 100), null);
                Assert.Equal("Com 34.4.100", adapter.GetAddress().ToString());
                var domain = rig.Lon.Domains[0];
                Assert.Equal(new byte[] { 0x22, 4, 100, 1 }, new[] { domain.Id[0], domain.Subnet, domain.Node, domain.Length });

                // A key the interface's domain holds stays when the address is the same.
                domain.Key[0] = 0x42;
                adapter.OpenWithAddress(rig.Url, new LonAddress(0x22, 4, 100), null);
                Assert.Equal(0x42, domain.Key[0]);

                var other = new LonAddress(0x22, 4, 100);
                other.SetNID(new byte[] { 1, 2, 3, 4, 5, 6 });
                // A NID set on the address that is not the interface's own throws
                // ReplaceAdapterException.
                Assert.Throws<ReplaceAdapterException>(() => adapter.OpenWithAddress(rig.Url, other, null));

                // The adapter's own NID passes, and a key turns its encryption on.
                var own = new LonAddress(0x22, 4, 100);
                own.SetNID(adapter.GetAdapterNid().GetNID());
                // The NID read from the adapter itself passes. The key then turns the interface's
                // encryption on, holding the CreateS2Key form of the key.
                adapter.OpenWithAddress(rig.Url, own, PanelRig.Key);
                Assert.True(rig.Lon.Encrypting);
                Assert.Equal(KeyGenerator.CreateS2Key(PanelRig.Key), rig.Lon.Key);
            }
        }

        [Fact]
        public void QueryDomainAndSetAddress()
        {
            using (var rig = new PanelRig())
            {
                var adapter = rig.Adapter;
                // QueryDomain(0) reads the adapter's own first domain entry. With an address it
                // reads that node's entry at the given index.
                Assert.Equal(125, adapter.QueryDomain(0).NodeAddres);
                var entry = adapter.QueryDomain(PanelRig.Address(5), 0);
                // Node 5's entry is domain 0x11 of length 1, subnet 3 and node 5, with six 0xFF
                // key bytes.
                Assert.Equal(new[] { 0x11, 1, 3, 5 }, new[] { entry.DomenID[0], entry.DomenLenght, entry.SegmentAddres, entry.NodeAddres });
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 6), entry.Key);

                // SetAddress changes both the interface's first domain entry and the address the
                // adapter reports.
                adapter.SetAddress(new LonAddress(0x11, 3, 120));
                Assert.Equal(120, rig.Lon.Domains[0].Node);
                Assert.Equal(120, adapter.GetAddress().NodeAddres);
            }
        }
    }

    public class PanelAdapterMemoryTests
    {
        /// <summary>
        /// Runs once for each transport scheme, so the same write and reads must hold over both.
        /// </summary>
        [Theory]
        [InlineData("webi")]
        [InlineData("ethernet+usb")]
        public void WriteAndReadANodesMemoryByArea(string scheme)
        {
            using (var rig = new PanelRig(scheme))
            {
                // 100 bytes of i * 3 cut to a byte, e.g. i = 99 gives 297, stored as 41.
                var data = Enumerable.Range(0, 100).Select(i => (byte)(i * 3)).ToArray();
                Assert.True(rig.Adapter.Write(PanelRig.Address(5), data, 100, 0x1234, AdapterMemoryOperations.MainExtRAM));
                Assert.Equal(data, rig.Adapter.Read(PanelRig.Address(5), 100, 0x1234, AdapterMemoryOperations.MainExtRAM).Data);
                // MainIntRAM at the same offset reads zeros, so the two areas are separate. The
                // node keeps MainExtRAM in its area 0x20.
                Assert.Equal(new byte[100], rig.Adapter.Read(PanelRig.Address(5), 100, 0x1234, AdapterMemoryOperations.MainIntRAM).Data);
                Assert.Equal(data, rig.Lon.Node(5).Area(0x20).Skip(0x1234).Take(100));
            }
        }

        [Fact]
        public void MemSetSetsTheMaskBits()
        {
            using (var rig = new PanelRig())
            {
                var node = PanelRig.Address(5);
                Assert.True(rig.Adapter.Write(node, new byte[] { 0x10, 0x10, 0x10, 0x10 }, 4, 0x20, AdapterMemoryOperations.MainExtROM));
                // MemSet ORs the mask into each byte rather than overwriting it: 0x10 | 0x81 is
                // 0x91 for the three bytes from 0x20, and the fourth byte keeps 0x10.
                Assert.True(rig.Adapter.MemSet(node, 0x20, 3, 0x81));
                Assert.Equal(new byte[] { 0x91, 0x91, 0x91, 0x10 }, rig.Adapter.Read(node, 4, 0x20, AdapterMemoryOperations.MainExtROM).Data);
            }
        }

        [Fact]
        public void McuMemoryAndConfiguration()
        {
            using (var rig = new PanelRig())
            {
                var node = rig.Lon.Node(5);
                // MainMCU writes land in the node's LonNode.Absolute area at the same offset.
                Assert.True(rig.Adapter.Write(PanelRig.Address(5), new byte[] { 1, 2, 3 }, 3, 0x300, AdapterMemoryOperations.MainMCU));
                Assert.Equal(new byte[] { 1, 2, 3 }, node.Area(LonNode.Absolute).Skip(0x300).Take(3));

                // The configuration is changed on the node just before the query, so
                // QueryConfigData must return the current bytes.
                node.Config[7] = 0x77;
                Assert.Equal(node.Config, rig.Adapter.QueryConfigData(PanelRig.Address(5)).Data);
            }
        }

        [Fact]
        public void AdapterRamThroughSetCommand256And512()
        {
            using (var rig = new PanelRig())
            {
                // 512 writes the data at the offset given as size; 256 reads data[0] bytes there.
                Assert.NotNull(rig.Adapter.SetCommand(null, 512, new byte[] { 7, 8, 9 }, 0x200));
                Assert.Equal(new byte[] { 7, 8, 9 }, rig.Lon.Memory.Skip(0x200).Take(3));
                Assert.Equal(new byte[] { 7, 8 }, rig.Adapter.SetCommand(null, 256, new byte[] { 2 }, 0x200).Data);
                // Two bytes of AdapterRAM at 0 are the identity byte and 3, the value GetVersion
                // reports in OpenReadsTheAdaptersDomainTypeAndNid.
                Assert.Equal(new byte[] { LonInterface.PanelIdentity, 3 }, rig.Adapter.Read(null, 2, 0, AdapterMemoryOperations.AdapterRAM).Data);
            }
        }

        [Fact]
        public void ANodeThatIsNotThereGivesNoAnswer()
        {
            using (var rig = new PanelRig())
            {
                Assert.Null(rig.Adapter.Read(PanelRig.Address(9), 2, 0, AdapterMemoryOperations.MainIntRAM));
                // This single unanswered read counts four transmissions, against one per answered
                // message in StatusChecksumAndStatistics.
                Assert.Equal(4, rig.Adapter.GetStatistics().Layer3Transmitted);
            }
        }
    }

    public class PanelAdapterNodeTests
    {
        [Fact]
        public void UpdateDomainMovesTheNodeAndFillsDomainOne()
        {
            using (var rig = new PanelRig())
            {
                // ByNid reaches node 5 by its NID and moves it to node 9 in domain 0x11, subnet 3.
                // Domain index 1 then holds a placeholder whose sixth domain byte and subnet are
                // 0xFF and whose node is 126.
                Assert.True(rig.Adapter.UpdateDomain(PanelRig.ByNid(rig.Lon.Node(5)), new LonAddress(0x11, 3, 9)));
                Assert.Equal(9, rig.Adapter.QueryDomain(PanelRig.Address(9), 0).NodeAddres);
                var placeholder = rig.Adapter.QueryDomain(PanelRig.Address(9), 1);
                Assert.Equal(new byte[] { 0xFF, 0xFF, 126 }, new[] { placeholder.DomenID[5], placeholder.SegmentAddres, placeholder.NodeAddres });
            }
        }

        [Fact]
        public void UpdateAddressWritesTheAddressTable()
        {
            using (var rig = new PanelRig())
            {
                var target = PanelRig.Address(5);
                var table = rig.Lon.Node(5).AddressTable;
                // UpdateAddress with true fills the first four entries. Each entry must match the
                // data, after its first six bytes, of an UpdateAddress packet built with the same
                // target and index.
                Assert.True(rig.Adapter.UpdateAddress(target, true));
                for (byte index = 0; index < 4; index++)
                {
                    Assert.Equal(new UpdateAddress(target, index, true, false).GetData().Skip(6), table[index]);
                }

                // UpdateAddressByIndex writes entry 5 alone, and the low seven bits of that
                // entry's second byte hold 7.
                Assert.True(rig.Adapter.UpdateAddressByIndex(target, 5, 7));
                Assert.Equal(new UpdateAddress(target, 5, (byte)7, false).GetData().Skip(6), table[5]);
                Assert.Equal(7, table[5][1] & 0x7F);
            }
        }

        [Fact]
        public void LeaveDomainLeavesTheNodeReachableByNidOnly()
        {
            using (var rig = new PanelRig())
            {
                var node = rig.Lon.Node(6);
                // Leaving marks the node's domain 0 unused. By NID the node still answers GetNid
                // with its program ID; by address it gives null.
                Assert.True(rig.Adapter.LeaveDomain(PanelRig.Address(6)));
                Assert.False(node.Domains[0].InUse);

                Assert.Equal(node.Pid, rig.Adapter.GetNid(PanelRig.ByNid(node)).GetPID());
                Assert.Null(rig.Adapter.GetNid(PanelRig.Address(6)));
            }
        }

        [Fact]
        public void FindDeviceAndGetNidGiveTheNodesIds()
        {
            using (var rig = new PanelRig())
            {
                var node = rig.Lon.Node(5);
                // FindDevice gives node 5's subnet, node, NID and program ID in one answer.
                var found = rig.Adapter.FindDevice(PanelRig.Address(5));
                Assert.Equal(new byte[] { 3, 5 }, new[] { found.SegmentAddres, found.NodeAddres });
                Assert.Equal(node.Nid, found.GetNID());
                Assert.Equal(node.Pid, found.GetPID());
                Assert.Equal(node.Nid, rig.Adapter.GetNid(PanelRig.Address(5)).GetNID());
            }
        }

        [Fact]
        public void WinkResetAndNodeMode()
        {
            using (var rig = new PanelRig())
            {
                var node = rig.Lon.Node(5);
                // The node's counters show each command's effect: mode 3 sets the state to the
                // third argument, and mode 2 resets the node, raising resets from 1 to 2.
                rig.Adapter.Wink(PanelRig.Address(5));
                Assert.Equal(1, node.Winks);
                Assert.True(rig.Adapter.Reset(PanelRig.Address(5)));
                Assert.Equal(1, node.Resets);
                Assert.True(rig.Adapter.SetNodeMode(PanelRig.Address(5), 3, 7));
                Assert.Equal(7, node.State);
                Assert.True(rig.Adapter.SetNodeMode(PanelRig.Address(5), 2, 0));
                Assert.Equal(2, node.Resets);
            }
        }

        [Fact]
        public void StatusChecksumAndStatistics()
        {
            using (var rig = new PanelRig())
            {
                var node = rig.Lon.Node(5);
                Assert.True(rig.Adapter.Reset(PanelRig.Address(5)));
                // Reset cause (software reset) and node state of the status block.
                Assert.Equal(new byte[] { 0x14, 4 }, rig.Adapter.QueryStatus(PanelRig.Address(5)).Data.Skip(10).Take(2));
                Assert.True(rig.Adapter.ClearStatus(PanelRig.Address(5)));
                Assert.Equal(0, rig.Adapter.QueryStatus(PanelRig.Address(5)).Data[10]);

                // Config byte 3 set to 0x42 comes out as the node's checksum after
                // ChecksumRecalculate.
                node.Config[3] = 0x42;
                Assert.True(rig.Adapter.ChecksumRecalculate(PanelRig.Address(5)));
                Assert.Equal(0x42, node.Checksum);

                // Read and reset, status twice, clear status, checksum: six messages, six answers.
                var statistics = rig.Adapter.GetStatistics();
                // No transmission errors are counted, because every message got its answer.
                Assert.Equal(new[] { 6, 6, 0 }, new[] { statistics.Layer3Transmitted, statistics.Layer2Received, statistics.TransmissionErrors });
            }
        }

        [Fact]
        public void SetCommandWaitsForAnAnswerOnlyWhenItsCodeAsksForOne()
        {
            using (var rig = new PanelRig())
            {
                // Code 0x02 gets an answer that echoes the data. Code 0x0D still returns a
                // non-null message, and the node shows one wink.
                Assert.Equal(new byte[] { 1, 2, 3 }, rig.Adapter.SetCommand(PanelRig.Address(5), 0x02, new byte[] { 1, 2, 3 }, 3).Data);
                Assert.NotNull(rig.Adapter.SetCommand(PanelRig.Address(5), 0x0D, new byte[0], 0));
                Assert.Equal(1, rig.Lon.Node(5).Winks);
            }
        }
    }

    public class PanelAdapterEncryptionTests
    {
        /// <summary>
        /// An adapter that does not take a write to its key (WriteMem at 4FE0).
        /// </summary>
        private sealed class KeyRefusingAdapter : PanelAdapter
        {
            protected override bool WriteToPort(byte[] array, int timeOut)
            {
                // A write whose first three bytes are 02 4F E0 returns false before
                // base.WriteToPort is reached, so that message never goes out. Because &&
                // short-circuits, every other write goes to the base.
                return !(array[0] == 0x02 && array[1] == 0x4F && array[2] == 0xE0) && base.WriteToPort(array, timeOut);
            }
        }

        [Fact]
        public void AKeyTheAdapterDoesNotTakeLeavesItsEncryptionOff()
        {
            using (var rig = new PanelRig(open: false))
            using (var adapter = new KeyRefusingAdapter())
            {
                // Address(125) is the adapter's own node. The refused key write makes
                // OpenWithAddress throw ChangeEncryptionException, and the interface's encryption
                // stays off.
                Assert.Throws<ChangeEncryptionException>(() => adapter.OpenWithAddress(rig.Url, PanelRig.Address(125), PanelRig.Key));
                Assert.False(rig.Lon.Encrypting);
            }
        }

        [Fact]
        public void SwitchEncriptOnAndOff()
        {
            using (var rig = new PanelRig())
            {
                var node = rig.Lon.Node(5);
                var address = PanelRig.Address(5);
                // The node's program ID is set on the address before switching.
                address.SetPID(node.Pid);
                // Switching on gives the node the CreateS2Key form and its domain entry the first
                // six key bytes. It turns on the node's authentication and the interface's
                // encryption, and stores the full eight-byte key on the address.
                Assert.True(rig.Adapter.SwitchEncript(address, PanelRig.Key, true, true));
                Assert.Equal(KeyGenerator.CreateS2Key(PanelRig.Key), node.Key);
                Assert.Equal(PanelRig.Key.Take(6), node.Domains[0].Key);
                Assert.True(node.Authenticating);
                Assert.True(rig.Lon.Encrypting);
                Assert.Equal(PanelRig.Key, address.GetCryptoKey());

                // Plain messages are refused now; the adapter switches its key back for the keyed address.
                Assert.Null(rig.Adapter.Read(PanelRig.Address(5), 2, 0, AdapterMemoryOperations.MainIntRAM));
                Assert.False(rig.Lon.Encrypting);

                // Switching off with a null key clears the node's authentication, the interface's
                // encryption and the address key, so plain reads work again.
                Assert.True(rig.Adapter.SwitchEncript(address, null, true, true));
                Assert.False(node.Authenticating);
                Assert.False(rig.Lon.Encrypting);
                Assert.Null(address.GetCryptoKey());
                Assert.NotNull(rig.Adapter.Read(PanelRig.Address(5), 2, 0, AdapterMemoryOperations.MainIntRAM));
            }
        }

        [Fact]
        public void CheckDomainSwitchesTheAdaptersDomainAndKeyToTheTargets()
        {
            using (var rig = new PanelRig())
            {
                // Node 6 is first moved into domain 0x22 by its NID.
                Assert.True(rig.Adapter.UpdateDomain(PanelRig.ByNid(rig.Lon.Node(6)), PanelRig.Address(6, 0x22)));
                var keyed = PanelRig.Address(6, 0x22);
                keyed.SetCryptoKey(PanelRig.Key);

                // A read through the keyed address in domain 0x22 moves the adapter there. Its
                // domain entry becomes 0x22 and keeps subnet 3 and node 125, the entry key is the
                // first six key bytes, and the interface encrypts with the CreateS2Key form.
                Assert.NotNull(rig.Adapter.Read(keyed, 2, 0, AdapterMemoryOperations.MainIntRAM));
                Assert.Equal(0x22, rig.Adapter.GetAddress().ShortDomenAddres);
                var domain = rig.Lon.Domains[0];
                Assert.Equal(new byte[] { 0x22, 3, 125 }, new[] { domain.Id[0], domain.Subnet, domain.Node });
                Assert.Equal(PanelRig.Key.Take(6), domain.Key);
                Assert.True(rig.Lon.Encrypting);
                Assert.Equal(KeyGenerator.CreateS2Key(PanelRig.Key), rig.Lon.Key);
            }
        }
    }

    public class PanelAdapterDiscoveryTests
    {
        [Fact]
        public void SetDelegateReportsServicePinsUntilDeleted()
        {
            using (var rig = new PanelRig())
            {
                var found = new BlockingCollection<string>();
                // found collects only the NID string of each report.
                FindDeviceDelegate handler = (nid, neuronId, programId) => found.Add(nid);

                // A message from before SetDelegate is stale.
                rig.Lon.PressServicePin(rig.Lon.Node(5));
                // The delegate is set after the first press, so the first item TryTake returns
                // must be node 6's NID, not node 5's.
                rig.Adapter.SetDelegate(handler);
                rig.Lon.PressServicePin(rig.Lon.Node(6));
                Assert.True(found.TryTake(out var seen, 5000));
                Assert.Equal("05:0A:0B:0C:01:06", seen);

                rig.Adapter.DeleteDelegate(handler);
                // After DeleteDelegate the press goes unreported; the test waits 1200 ms to see
                // that nothing arrives.
                rig.Lon.PressServicePin(rig.Lon.Node(6));
                Assert.False(found.TryTake(out _, 1200));
            }
        }

        [Fact]
        public void QuickOnlineCheckReadsTheSegmentControllersTable()
        {
            using (var rig = new PanelRig())
            {
                // The checker is built on the open adapter; node 5 exists on the network and node
                // 7 does not.
                var checker = new QuickLonDeviceOnlineCachedChecker(rig.Adapter);
                Assert.True(checker.IsOnline(PanelRig.Address(5)));
                Assert.False(checker.IsOnline(PanelRig.Address(7)));
            }
        }
    }
}
