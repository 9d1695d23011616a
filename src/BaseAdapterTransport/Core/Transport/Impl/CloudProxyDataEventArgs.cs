/*
 * Pairs a cloud device identifier with one received data packet; the setters are
 * assembly-internal.
 */
using System;

namespace BaseAdapterTransport.Core.Transport.Impl
{
	public class CloudProxyDataEventArgs : EventArgs
	{
		public string IdSn { get; internal set; }

		/// <summary>
		/// Использовать как пакет.
		/// </summary>
		public byte[] Data { get; internal set; }
	}
}
