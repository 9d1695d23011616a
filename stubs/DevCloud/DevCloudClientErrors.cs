// Stand-in for the maker's cloud relay client library (Telvanor.DevCloud.DevCloudClient): the
// results of its calls. See DevCloudClient.cs.
namespace Telvanor.DevCloud.DevCloudClient
{
    public enum DevCloudClientErrors
    {
        Ok,
        ConnectBefore,
        CloseProxyBefore,
        CreateProxyBefore,
        ClientOffline,
        Timeout,
        Busy,
        SendProxyDataError,
        HandlerError,
        InternalError,
        Closed
    }
}
