/*
 * Carries a device's cloud identifier and the converted client error.
 */
using System;

namespace BaseAdapterTransport.Core.Transport.Impl
{
	public class CloudErrorEventArgs : EventArgs
	{
		public string IdSn { get; internal set; }
		public CloudClientErrors ClientError { get; internal set; }
	}
}
