// Stand-in for the maker's cloud relay client library (Telvanor.DevCloud.DevCloudClient): an
// error reported by the relay. See DevCloudClient.cs.
using System;

namespace Telvanor.DevCloud.DevCloudClient
{
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string idSn, DevCloudClientErrors clientError)
        {
            IdSn = idSn;
            ClientError = clientError;
        }

        public string IdSn { get; }

        public DevCloudClientErrors ClientError { get; }
    }
}
