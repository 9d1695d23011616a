using System;
using BaseAdapterTransport.Core.Transport;
using Core.SApi;

namespace BaseAdapter.Transports
{
	/// <summary>
	/// Канал, который фабрика возвращает пользователю: держит соединение внутреннего канала.
	/// </summary>
	/// <remarks>
	/// A connection left idle for longer than the hold time is closed before the next Write, which
	/// opens it anew (the collaborator reopens on Write). Read and Write given no timeout use the
	/// operation timeout.
	/// </remarks>
	public class TransportHolder : ITransportChannel
	{
		private readonly ITransportChannel transport;
		private readonly int holdTime;
		private readonly int operationTimeout;
		private volatile int lastActivityTicks;

		/// <param name="transport">Внутренний канал; здесь не открывается.</param>
		/// <param name="holdTime">Сколько держать неактивное соединение, мс.</param>
		/// <param name="operationTimeout">Таймаут чтения и записи по умолчанию, мс.</param>
		public TransportHolder(ITransportChannel transport, int holdTime, int operationTimeout)
		{
			if (transport == null) throw new ArgumentNullException(nameof(transport));

			this.transport = transport;
			this.holdTime = holdTime;
			this.operationTimeout = operationTimeout;
		}

		public string ChannelIdent => transport.ChannelIdent;

		public bool IsOpen => transport.IsOpen;

		public string OpenError => transport.OpenError;

		public bool Open()
		{
			var opened = transport.Open();
			lastActivityTicks = Environment.TickCount;
			return opened;
		}

		public void Close()
		{
			transport.Close();
		}

		public bool Write(byte[] buffer, int timeout = 0)
		{
			if (transport.IsOpen && lastActivityTicks.GetRemainderInterval(holdTime) <= 0)
			{
				transport.Close();
			}

			var written = transport.Write(buffer, timeout == 0 ? operationTimeout : timeout);
			lastActivityTicks = Environment.TickCount;
			return written;
		}

		public byte[] Read(int timeout = 0)
		{
			var data = transport.Read(timeout == 0 ? operationTimeout : timeout);
			lastActivityTicks = Environment.TickCount;
			return data;
		}

		public void Dispose()
		{
			transport.Dispose();
		}
	}
}
