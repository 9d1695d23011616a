// Stand-in for the maker's cloud relay client library (Telvanor.DevCloud.DevCloudClient), which
// can't be had here: a small client with the members CloudProxy calls, talking over TCP to the relay
// at CloudUri (host and port), where stubs/PanelStandIn answers.
//
// Wire format: UTF-8 lines ending in '\n', fields separated by one space, serial numbers and keys
// escaped with Uri.EscapeDataString, binary data in Base64.
//   client -> relay: CREATEPROXY sn | CLOSEPROXY sn | SEND sn data | SET sn key data | GET sn key
//   relay -> client: R error [data]  the answer to the request (one request at a time)
//                    D sn data       data from the device behind an open proxy
//                    E sn error      an error for that device (its proxy is gone)
// "error" is a DevCloudClientErrors name.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Telvanor.DevCloud.DevCloudClient
{
    public class DevCloudClient : IDevCloudClient
    {
        /// <summary>
        /// How long a request waits for the relay's answer, ms.
        /// </summary>
        public const int RequestTimeout = 30000;

        private readonly object requestSync = new object();
        private readonly AutoResetEvent answered = new AutoResetEvent(false);
        private TcpClient client;
        private StreamWriter writer;
        private BlockingCollection<Action> events;
        private volatile string answer;
        private volatile bool connected;

        public Uri CloudUri { get; set; }

        public event EventHandler<ProxyDataEventArgs> ProxyData;

        public event EventHandler<ErrorEventArgs> Error;

        public bool IsConnected()
        {
            return connected;
        }

        public bool Open(int timeoutMs)
        {
            if (connected) return true;
            if (CloudUri == null) return false;

            var tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(CloudUri.Host, CloudUri.Port).Wait(timeoutMs))
                {
                    tcp.Close();
                    return false;
                }
            }
            catch (Exception)
            {
                tcp.Close();
                return false;
            }

            var stream = tcp.GetStream();
            client = tcp;
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            events = new BlockingCollection<Action>();
            connected = true;
            var queue = events;
            new Thread(() => ReadLoop(new StreamReader(stream, Encoding.UTF8), queue)) { IsBackground = true }.Start();
            new Thread(() => { foreach (var raise in queue.GetConsumingEnumerable()) raise(); }) { IsBackground = true }.Start();
            return true;
        }

        public void Close()
        {
            connected = false;
            client?.Close();
        }

        public DevCloudClientErrors CreateProxy(string sn)
        {
            return Request($"CREATEPROXY {Escape(sn)}", out _);
        }

        public DevCloudClientErrors CloseProxy(string sn)
        {
            return Request($"CLOSEPROXY {Escape(sn)}", out _);
        }

        /// <summary>
        /// CreateProxy, repeated while the device is offline, for at most RequestTimeout.
        /// </summary>
        public DevCloudClientErrors CreateWaitProxy(string sn)
        {
            var startTicks = Environment.TickCount;
            DevCloudClientErrors error;
            while ((error = CreateProxy(sn)) == DevCloudClientErrors.ClientOffline &&
                   unchecked(Environment.TickCount - startTicks) < RequestTimeout)
            {
                Thread.Sleep(500);
            }
            return error;
        }

        public DevCloudClientErrors SendData(string sn, byte[] data)
        {
            return Request($"SEND {Escape(sn)} {Convert.ToBase64String(data ?? new byte[0])}", out _);
        }

        public DevCloudClientErrors Set(string idSn, string key, string data)
        {
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(data ?? String.Empty));
            return Request($"SET {Escape(idSn)} {Escape(key)} {encoded}", out _);
        }

        public DevCloudClientErrors TryGet(string idSn, string key, out string data)
        {
            var error = Request($"GET {Escape(idSn)} {Escape(key)}", out var encoded);
            data = encoded == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            return error;
        }

        public void Dispose()
        {
            Close();
        }

        private static string Escape(string text)
        {
            return Uri.EscapeDataString(text ?? String.Empty);
        }

        private DevCloudClientErrors Request(string line, out string data)
        {
            data = null;
            lock (requestSync)
            {
                if (!connected) return DevCloudClientErrors.ConnectBefore;

                answered.Reset();
                answer = null;
                try
                {
                    writer.WriteLine(line);
                }
                catch (Exception)
                {
                    return DevCloudClientErrors.Closed;
                }

                if (!answered.WaitOne(RequestTimeout)) return DevCloudClientErrors.Timeout;

                var fields = answer?.Split(' ');
                if (fields == null) return DevCloudClientErrors.Closed;
                if (!Enum.TryParse(fields[1], out DevCloudClientErrors error)) return DevCloudClientErrors.InternalError;
                data = fields.Length > 2 ? fields[2] : null;
                return error;
            }
        }

        /// <summary>
        /// Reads the relay's lines. Answers wake the waiting request; events are raised in order on a
        /// thread of their own, so a handler may make requests.
        /// </summary>
        private void ReadLoop(TextReader reader, BlockingCollection<Action> queue)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var fields = line.Split(' ');
                    if (fields[0] == "R" && fields.Length > 1)
                    {
                        answer = line;
                        answered.Set();
                    }
                    else if (fields[0] == "D" && fields.Length == 3)
                    {
                        var args = new ProxyDataEventArgs(Uri.UnescapeDataString(fields[1]), Convert.FromBase64String(fields[2]));
                        queue.Add(() => ProxyData?.Invoke(this, args));
                    }
                    else if (fields[0] == "E" && fields.Length == 3 &&
                             Enum.TryParse(fields[2], out DevCloudClientErrors error))
                    {
                        var args = new ErrorEventArgs(Uri.UnescapeDataString(fields[1]), error);
                        queue.Add(() => Error?.Invoke(this, args));
                    }
                }
            }
            catch (Exception)
            {
                // The connection is gone: handled below.
            }

            var lost = connected;
            connected = false;
            answered.Set();
            if (lost)
            {
                queue.Add(() => Error?.Invoke(this, new ErrorEventArgs(null, DevCloudClientErrors.Closed)));
            }
            queue.CompleteAdding();
        }
    }
}
