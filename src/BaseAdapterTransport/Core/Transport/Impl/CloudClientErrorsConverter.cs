/*
 * Maps each DevCloudClientErrors value from the cloud client library onto the CloudClientErrors
 * value of the same name, so the transport layer reports errors without exposing the library enum.
 * CloudProxy calls it from its Error handler before it decides whether to close the proxy or the
 * whole client.
 */
using Telvanor.DevCloud.DevCloudClient;

namespace BaseAdapterTransport.Core.Transport.Impl
{
	/// <summary>
	/// Конвертер перечисления DevCloudClientErrors в CloudClientErrors.
	/// Обеспечивает независимость клиентского АПИ DevCloudClient.
	/// </summary>
	internal static class CloudClientErrorsConverter
	{
		public static CloudClientErrors ToCloudClientError(
			this DevCloudClientErrors error)
		{
			switch (error)
			{
				case DevCloudClientErrors.Ok:
					return CloudClientErrors.Ok;
				case DevCloudClientErrors.ConnectBefore:
					return CloudClientErrors.ConnectBefore;
				case DevCloudClientErrors.CloseProxyBefore:
					return CloudClientErrors.CloseProxyBefore;
				case DevCloudClientErrors.CreateProxyBefore:
					return CloudClientErrors.CreateProxyBefore;
				case DevCloudClientErrors.ClientOffline:
					return CloudClientErrors.ClientOffline;
				case DevCloudClientErrors.Timeout:
					return CloudClientErrors.Timeout;
				case DevCloudClientErrors.Busy:
					return CloudClientErrors.Busy;
				case DevCloudClientErrors.SendProxyDataError:
					return CloudClientErrors.SendProxyDataError;
				case DevCloudClientErrors.HandlerError:
					return CloudClientErrors.HandlerError;
				case DevCloudClientErrors.InternalError:
					return CloudClientErrors.InternalError;
				case DevCloudClientErrors.Closed:
					return CloudClientErrors.Closed;
				// Any value without a case here becomes UnknownError, which CloudProxy's DoError
				// handles in its default branch by closing the proxy.
				default:
					return CloudClientErrors.UnknownError;
			}
		}
	}
}
