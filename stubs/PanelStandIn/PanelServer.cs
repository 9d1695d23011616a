// Stand-in for a panel reached over Ethernet or through the maker's cloud relay (the device and
// the relay server can't be had here). It listens on 127.0.0.1 only:
// - the Ethernet port: each TCP connection is one panel session;
// - the cloud relay port: the relay's side of the DevCloudClient stand-in (CloudRelay.cs); a proxy
//   opened to this panel's serial number is one panel session.
// A session starts with the password handshake (PanelHandshake.cs) and goes on in PanelSession.cs,
// which answers through the panel's LON interface and the network behind it (LonInterface.cs).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PanelStandIn
{
    public class PanelServer : IDisposable
    {
        private readonly TcpListener ethernet;
        private readonly TcpListener cloud;
        private readonly byte[] passwordMd5;
        private readonly ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();
        private readonly ConcurrentDictionary<Stream, bool> sessions = new ConcurrentDictionary<Stream, bool>();

        /// <param name="ethernetPort">TCP port of the Ethernet side; 0 takes a free one.</param>
        /// <param name="cloudPort">TCP port of the cloud relay side; 0 takes a free one.</param>
        /// <param name="password">The panel's connection password.</param>
        /// <param name="serial">The panel's serial number in the cloud.</param>
        public PanelServer(int ethernetPort, int cloudPort, string password, string serial)
        {
            ethernet = new TcpListener(IPAddress.Loopback, ethernetPort);
            cloud = new TcpListener(IPAddress.Loopback, cloudPort);
            using (var md5 = MD5.Create())
            {
                passwordMd5 = md5.ComputeHash(Encoding.UTF8.GetBytes(password));
            }
            Serial = NormalizeSerial(serial);
        }

        /// <summary>
        /// The serial number without spaces and dashes, in upper case, as CloudProxy sends it.
        /// </summary>
        public string Serial { get; }

        public int EthernetPort => ((IPEndPoint)ethernet.LocalEndpoint).Port;

        public int CloudPort => ((IPEndPoint)cloud.LocalEndpoint).Port;

        /// <summary>
        /// The panel's LON interface and the simulated nodes behind it, shared by all sessions.
        /// </summary>
        public LonInterface Lon { get; } = new LonInterface();

        /// <summary>
        /// Values kept by the relay for this panel (DevCloudClient.Set / TryGet).
        /// </summary>
        public ConcurrentDictionary<string, string> Settings { get; } = new ConcurrentDictionary<string, string>();

        public void Start()
        {
            ethernet.Start();
            cloud.Start();
            StartThread(() => AcceptLoop(ethernet, client => RunSession(client.GetStream())));
            StartThread(() => AcceptLoop(cloud, client => new CloudRelay(client, this).Run()));
        }

        public bool HasSerial(string sn)
        {
            return NormalizeSerial(sn) == Serial;
        }

        /// <summary>
        /// Ends every open session, as a panel that goes off line: Ethernet peers see the connection
        /// closed, cloud clients get ClientOffline for their proxy.
        /// </summary>
        public void DropSessions()
        {
            foreach (var stream in sessions.Keys)
            {
                stream.Close();
            }
        }

        public void Dispose()
        {
            ethernet.Stop();
            cloud.Stop();
            DropSessions();
            foreach (var client in clients.Keys)
            {
                client.Close();
            }
        }

        /// <summary>
        /// One panel session over the stream: the handshake, then PanelSession; closes the stream.
        /// </summary>
        internal void RunSession(Stream stream)
        {
            sessions[stream] = true;
            try
            {
                if (PanelHandshake.Accept(stream, passwordMd5, out var usbFrames))
                {
                    new PanelSession(stream, usbFrames, Lon).Run();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The peer or DropSessions closed the stream.
            }
            finally
            {
                sessions.TryRemove(stream, out _);
                stream.Close();
            }
        }

        internal static void StartThread(ThreadStart run)
        {
            new Thread(run) { IsBackground = true }.Start();
        }

        private static string NormalizeSerial(string sn)
        {
            return (sn ?? String.Empty).Replace(" ", String.Empty).Replace("-", String.Empty).ToUpperInvariant();
        }

        private void AcceptLoop(TcpListener listener, Action<TcpClient> serve)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                clients[client] = true;
                StartThread(() =>
                {
                    try
                    {
                        serve(client);
                    }
                    finally
                    {
                        clients.TryRemove(client, out _);
                        client.Close();
                    }
                });
            }
        }
    }
}
