// Stand-in for the maker's cloud relay client library (Telvanor.DevCloud.DevCloudClient): the
// client's contract, with the members CloudProxy calls. See DevCloudClient.cs.
using System;

namespace Telvanor.DevCloud.DevCloudClient
{
    public interface IDevCloudClient : IDisposable
    {
        /// <summary>
        /// Data relayed from a device whose proxy is open.
        /// </summary>
        event EventHandler<ProxyDataEventArgs> ProxyData;

        /// <summary>
        /// An error for one device, or Closed (IdSn null) when the connection to the relay is lost.
        /// </summary>
        event EventHandler<ErrorEventArgs> Error;

        bool IsConnected();

        bool Open(int timeoutMs);

        void Close();

        DevCloudClientErrors CreateProxy(string sn);

        DevCloudClientErrors CloseProxy(string sn);

        DevCloudClientErrors CreateWaitProxy(string sn);

        DevCloudClientErrors SendData(string sn, byte[] data);

        DevCloudClientErrors Set(string idSn, string key, string data);

        DevCloudClientErrors TryGet(string idSn, string key, out string data);
    }
}
