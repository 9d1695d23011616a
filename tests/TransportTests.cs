/*
 * Tests the transport layer against one PanelServer that all tests share. The factory tests feed
 * connection strings to TransportChannelFactory and check the returned channel, the filled
 * AdapterDescription and the HID transport it hands back. The converter test takes a URI apart
 * into address, port, serial, USB device name and password hash. The live tests open Ethernet,
 * Ethernet-with-USB-packets and cloud channels to the panel, send a LON frame and check the reply.
 * Some of them also drop the panel's sessions to check how channels react when the peer closes.
 * The HID test checks how the transport fails when no adapter is present.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BaseAdapter.Exceptions;
using BaseAdapter.Transports;
using BaseAdapterTransport.Core.Transport;
using BaseAdapterTransport.Core.Transport.Impl;
using BaseLonPackets.Packets;
using BaseLonPackets.Transport;
using Core.Adapters;
using PanelStandIn;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    /// <summary>
    /// One panel stand-in for the transport tests: Ethernet on a free port, the cloud relay on the
    /// port that tests/App.config names.
    /// </summary>
    public class PanelStandInFixture : IDisposable
    {
        /// <summary>
        /// The panel checks this password, and the cloud proxy test hashes it to authenticate
        /// directly.
        /// </summary>
        public const string Password = "secret";
        public const string Serial = "SN-0001 7";

        public PanelStandInFixture()
        {
            // Port 0 lets the server choose the Ethernet port, so tests must read it from
            // Panel.EthernetPort and not from a constant.
            Panel = new PanelServer(0, 19150, Password, Serial);
            Panel.Start();
        }

        public PanelServer Panel { get; }

        public void Dispose()
        {
            Panel.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one PanelStandInFixture for the whole class and disposes it after the last
    /// test. Any test that drops sessions therefore affects the same server that the other tests
    /// use.
    /// </summary>
    public class TransportTests : IClassFixture<PanelStandInFixture>
    {
        private readonly PanelServer panel;

        public TransportTests(PanelStandInFixture fixture)
        {
            panel = fixture.Panel;
        }

        /// <summary>
        /// Each call gets a fresh AdapterDescription for the factory to fill in; the HID transport
        /// comes back through the out parameter.
        /// </summary>
        private static ITransportChannel Create(string connectionString, out AdapterDescription description, out IHidInformation hid)
        {
            description = new AdapterDescription();
            return new TransportChannelFactory().CreateTransportChannel(connectionString, description, out hid);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the password with MD5, the same form the converter produces in
        /// ConnectionPasswordMd5Code.
        /// </summary>
        private static byte[] Md5(string password)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(password));
            }
        }

        /// <summary>
        /// Each case gives the description name, the shown connection string and whether a HID
        /// transport is returned. The shown string never contains the password, the cloud serial is
        /// lowercased, and a bare device name without a scheme is taken as USB.
        /// </summary>
        [Theory]
        [InlineData("webi://secret@127.0.0.1:5000/SN01", "Ethernet", "webi://127.0.0.1:5000/SN01", false)]
        [InlineData("cloud://secret@SN01", "Ethernet", "cloud://sn01", false)]
        [InlineData("usb://secret@adapter/?usb=Maker%20RR-PRO%20s%2Fn%3A%201", "USB", "Maker RR-PRO s/n: 1", true)]
        [InlineData("Maker RR-PRO s/n: 1", "USB", "Maker RR-PRO s/n: 1", true)]
        public void FactoryDescribesTheConnection(string connectionString, string name, string shown, bool usb)
        {
            using (var channel = Create(connectionString, out var description, out var hid))
            {
                Assert.IsType<TransportHolder>(channel);
                Assert.Equal(name, description.Name);
                Assert.Equal(shown, description.ConnectionString);
                Assert.Equal(usb, hid is HidDeviceTransport);
            }
        }

        /// <summary>
        /// An empty string fails, and so does a usb URI with no usb query giving the device name.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("usb://secret@adapter/")]
        public void FactoryThrowsWhenNothingIsUsable(string connectionString)
        {
            Assert.Throws<OpenAdapterException>(() => Create(connectionString, out _, out _));
        }

        [Fact]
        public void ConverterReadsEveryPartOfTheConnectionString()
        {
            // The password part is percent-encoded, so the hash must be taken over the decoded
            // text "p@ss". The usb query decodes to "Maker X s/n: 2", and the "ethernet+usb"
            // scheme sets ForceUsbScheme.
            var converter = new AdapterUrlConverter(new Uri("ethernet+usb://p%40ss@127.0.0.1:19123/SN-5?usb=Maker%20X%20s%2Fn%3A%202"));
            var dto = converter.ConnectionParams;

            Assert.Equal("127.0.0.1", dto.ConnectionIpAddr);
            Assert.Equal(19123, dto.ConnectionIpPort);
            Assert.True(dto.ForceUsbScheme);
            Assert.Equal("SN-5", dto.SerialNumber);
            Assert.Equal("Maker X s/n: 2", dto.UsbDevice);
            Assert.Equal(Md5("p@ss"), converter.ConnectionPasswordMd5Code);
            // The factory puts ip:port in place of the address.
            var rewritten = new Uri(Regex.Replace(converter.CorrectedUri.AbsoluteUri, @"@(\w+)/", "@127.0.0.1:19123/"));
            Assert.Equal("127.0.0.1", rewritten.Host);
            Assert.Equal(19123, rewritten.Port);

            // A scheme the converter does not know is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new AdapterUrlConverter(new Uri("http://127.0.0.1:80/")));
        }

        /// <summary>
        /// The adapter's answer to an adapter frame: the frame that reads its Neuron ID.
        /// </summary>
        private static void AssertAnswersAFrame(ITransportChannel channel)
        {
            Assert.True(channel.Write(LonTransport.ToLonData(new ReadNid().GetData())));
            var answer = channel.Read();
            // The expected reply length is the reply's second byte plus four. A valid node-ID
            // reply carries 21 data bytes.
            Assert.True(LonTransport.CheckReply(answer, answer[1] + 4, false, out _, out _));
            Assert.Equal(21, LonTransport.GetDataFromLonReply(answer).Length);
        }

        [Fact]
        public void EthernetChannelOpensWithThePasswordAndAnswers()
        {
            using (var channel = Create($"webi://secret@127.0.0.1:{panel.EthernetPort}", out _, out _))
            {
                Assert.True(channel.Open());
                // The channel identifies itself by the IP address and the actual port.
                Assert.Equal($"IP: 127.0.0.1:{panel.EthernetPort}", channel.ChannelIdent);
                AssertAnswersAFrame(channel);

                channel.Close();
                Assert.False(channel.IsOpen);
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var uri = new Uri($"webi://127.0.0.1:{panel.EthernetPort}/");
            // The port is built by hand with the hash of a wrong password. Open reports the
            // refusal through its return value and OpenError, and Write also fails while closed.
            using (var port = new CryptoWebPort(new WebPort(uri), Md5("wrong"), true))
            {
                Assert.False(port.Open());
                Assert.Contains("неверный пароль", port.OpenError);
                Assert.False(port.IsOpen);
                Assert.False(port.Write(new byte[] { 1 }));
            }

            // A channel built by the factory throws on the same refusal instead of returning
            // false.
            using (var channel = Create($"webi://wrong@127.0.0.1:{panel.EthernetPort}", out _, out _))
            {
                Assert.Throws<OpenAdapterException>(() => channel.Open());
            }
        }

        [Fact]
        public void EthernetWithUsbPacketsSplitsAndJoinsPackets()
        {
            using (var channel = Create($"ethernet+usb://secret@127.0.0.1:{panel.EthernetPort}", out _, out _))
            {
                Assert.True(channel.Open());
                // Written in two packets, read back in two.
                var data = Enumerable.Range(1, 70).Select(i => (byte)i).ToArray();
                Assert.True(channel.Write(LonTransport.ToLonData(new Write(data, 70, 0x100, MemType.AdapterRAM).GetData())));
                // The acknowledgement is one 64-byte buffer: four header bytes followed by sixty
                // zero bytes.
                Assert.Equal(new byte[] { 0x9D, 0, 0x80, 0x1D }.Concat(new byte[60]), channel.Read());
                Assert.True(channel.Write(LonTransport.ToLonData(new Read(70, 0x100, MemType.AdapterRAM).GetData())));

                var first = channel.Read();
                var second = channel.Read();
                // The read reply spans all of the first buffer and the first ten bytes of the
                // second. The remaining 54 bytes of the second are zero padding, so the second
                // buffer is 64 bytes long.
                var frame = first.Concat(second.Take(10)).ToArray();
                Assert.True(LonTransport.CheckReply(frame, frame.Length, false, out _, out _));
                Assert.Equal(data, LonTransport.GetDataFromLonReply(frame));
                Assert.Equal(new byte[54], second.Skip(10));
            }
        }

        [Fact]
        public void WebPortNoticesThePeerClosingAndWriteReopens()
        {
            using (var channel = Create($"webi://secret@127.0.0.1:{panel.EthernetPort}", out _, out _))
            {
                Assert.True(channel.Open());
                panel.DropSessions();

                // After the panel drops the session, Read returns null and the channel counts as
                // closed.
                Assert.Null(channel.Read());
                Assert.False(channel.IsOpen);

                // This write runs on a closed channel, so it passes only if Write opens the
                // connection again.
                AssertAnswersAFrame(channel);
            }
        }

        [Fact]
        public void CloudChannelReachesThePanelBySerialNumber()
        {
            // The identifier shows the serial without its dash. The panel was registered under the
            // fixture's Serial.
            using (var channel = Create("cloud://secret@SN-00017", out _, out _))
            {
                Assert.True(channel.Open());
                Assert.Equal("TelvanorDevCloud: SN00017", channel.ChannelIdent);
                AssertAnswersAFrame(channel);
            }
        }

        [Fact]
        public void CloudProxyClosesOnRelayErrorAndRefusesAnUnknownSerial()
        {
            // A proxy built directly for serial SN00017 is stacked with CryptoUsb, carrying the
            // password hash, and UsbWrapper.
            using (var proxy = new CloudProxy("SN00017"))
            using (var channel = new UsbWrapper(new CryptoUsb(proxy, Md5(PanelStandInFixture.Password))))
            {
                Assert.True(channel.Open());
                panel.DropSessions();
                // The proxy notices the dropped session on its own, so the test polls up to 50
                // times 100 ms, at most five seconds, before asserting.
                for (var i = 0; i < 50 && proxy.IsOpen; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.False(proxy.IsOpen);
                Assert.False(channel.Write(new byte[] { 1 }));
            }

            // A serial no panel is registered under makes Open return false.
            using (var proxy = new CloudProxy("SN9999"))
            {
                Assert.False(proxy.Open());
            }
        }

        [Fact]
        public void HidTransportFailsCleanlyWithoutTheAdapter()
        {
            // A short OpenCloseTimeout keeps the failing open attempt brief.
            using (var hid = new HidDeviceTransport("Maker RR-PRO s/n: 1") { OpenCloseTimeout = 300 })
            {
                Assert.False(hid.Open());
                Assert.NotEmpty(hid.OpenError);
                Assert.False(hid.IsOpen);
                Assert.False(hid.Write(new byte[] { 1 }));
                Assert.Null(hid.Read());
            }

            // A device name made only of whitespace is rejected in the constructor.
            Assert.Throws<ArgumentException>(() => new HidDeviceTransport(" "));
        }
    }
}
