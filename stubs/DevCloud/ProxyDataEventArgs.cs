// Stand-in for the maker's cloud relay client library (Telvanor.DevCloud.DevCloudClient): data
// relayed from a device. See DevCloudClient.cs.
using System;

namespace Telvanor.DevCloud.DevCloudClient
{
    public class ProxyDataEventArgs : EventArgs
    {
        public ProxyDataEventArgs(string idSn, byte[] data)
        {
            IdSn = idSn;
            Data = data;
        }

        public string IdSn { get; }

        public byte[] Data { get; }
    }
}
