// Stand-in for the maker's cloud relay server (it can't be had here): the relay's side of one
// DevCloudClient connection, with this panel as the only device behind it. The wire format is the
// one stubs/DevCloud/DevCloudClient.cs describes:
//   CREATEPROXY sn   -> R Ok, and a panel session over the proxy starts (R ClientOffline for
//                       another serial number, R CloseProxyBefore when the proxy is already open)
//   CLOSEPROXY sn    -> R Ok, the session ends (R CreateProxyBefore when there is no proxy)
//   SEND sn data     -> R Ok, the data goes to the session (R CreateProxyBefore when no proxy)
//   SET sn key data  -> R Ok, the value is kept;  GET sn key -> R Ok [data]
// The session's answers go out as D sn data; a session that ends by itself (the panel went off
// line, a refused password) is reported as E sn ClientOffline.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace PanelStandIn
{
    internal class CloudRelay
    {
        private readonly TcpClient client;
        private readonly PanelServer panel;
        private readonly StreamWriter writer;
        private readonly ConcurrentDictionary<string, RelayStream> proxies = new ConcurrentDictionary<string, RelayStream>();

        public CloudRelay(TcpClient client, PanelServer panel)
        {
            this.client = client;
            this.panel = panel;
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        /// <summary>
        /// Answers the client's requests until it disconnects; then ends its sessions.
        /// </summary>
        public void Run()
        {
            try
            {
                var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Send("R " + Handle(line.Split(' ')));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The client went away.
            }
            finally
            {
                foreach (var proxy in proxies.Values)
                {
                    proxy.Close();
                }
            }
        }

        private string Handle(string[] fields)
        {
            var sn = fields.Length > 1 ? Uri.UnescapeDataString(fields[1]) : String.Empty;
            switch (fields[0])
            {
                case "CREATEPROXY":
                    return CreateProxy(sn);
                case "CLOSEPROXY":
                    if (!proxies.TryRemove(sn, out var closing)) return "CreateProxyBefore";
                    closing.Close();
                    return "Ok";
                case "SEND" when fields.Length == 3:
                    return proxies.TryGetValue(sn, out var proxy) && proxy.Feed(Convert.FromBase64String(fields[2]))
                        ? "Ok" : "CreateProxyBefore";
                case "SET" when fields.Length == 4:
                    if (!panel.HasSerial(sn)) return "ClientOffline";
                    panel.Settings[Uri.UnescapeDataString(fields[2])] = fields[3];
                    return "Ok";
                case "GET" when fields.Length == 3:
                    if (!panel.HasSerial(sn)) return "ClientOffline";
                    return panel.Settings.TryGetValue(Uri.UnescapeDataString(fields[2]), out var value) ? "Ok " + value : "Ok";
                default:
                    return "InternalError";
            }
        }

        private string CreateProxy(string sn)
        {
            if (!panel.HasSerial(sn)) return "ClientOffline";

            var escaped = Uri.EscapeDataString(sn);
            var stream = new RelayStream(data => Send($"D {escaped} {Convert.ToBase64String(data)}"));
            if (!proxies.TryAdd(sn, stream)) return "CloseProxyBefore";

            PanelServer.StartThread(() =>
            {
                panel.RunSession(stream);
                if (((ICollection<KeyValuePair<string, RelayStream>>)proxies).Remove(new KeyValuePair<string, RelayStream>(sn, stream)))
                {
                    Send($"E {escaped} ClientOffline");
                }
            });
            return "Ok";
        }

        private void Send(string line)
        {
            try
            {
                lock (writer)
                {
                    writer.WriteLine(line);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The client went away; Run ends the sessions.
            }
        }
    }
}
