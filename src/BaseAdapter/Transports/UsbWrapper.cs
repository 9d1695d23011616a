using System;
using BaseAdapterTransport.Core.Transport;

namespace BaseAdapter.Transports
{
	/// <summary>
	/// Канал, передающий данные пакетами USB-адаптера поверх внутреннего канала (Ethernet, облако).
	/// </summary>
	/// <remarks>
	/// Like HidDeviceTransport, Write sends the data in reports of <see cref="ReportSize"/> bytes
	/// (the last one padded with zeros) and Read returns one whole report, however the inner channel
	/// splits or joins the bytes.
	/// </remarks>
	public class UsbWrapper : ITransportChannel
	{
		/// <summary>
		/// Размер пакета USB-адаптера (отчёта HID без байта Report ID).
		/// </summary>
		public const int ReportSize = 64;

		private readonly ITransportChannel transport;
		private byte[] pending = new byte[0];

		public UsbWrapper(ITransportChannel transport)
		{
			if (transport == null) throw new ArgumentNullException(nameof(transport));

			this.transport = transport;
		}

		public string ChannelIdent => transport.ChannelIdent;

		public bool IsOpen => transport.IsOpen;

		public string OpenError => transport.OpenError;

		public bool Open()
		{
			pending = new byte[0];
			return transport.Open();
		}

		public void Close()
		{
			pending = new byte[0];
			transport.Close();
		}

		public bool Write(byte[] buffer, int timeout = 0)
		{
			if (buffer == null) return false;

			for (var offset = 0; offset < buffer.Length; offset += ReportSize)
			{
				var report = new byte[ReportSize];
				Array.Copy(buffer, offset, report, 0, Math.Min(ReportSize, buffer.Length - offset));
				if (!transport.Write(report, timeout)) return false;
			}
			return true;
		}

		public byte[] Read(int timeout = 0)
		{
			while (pending.Length < ReportSize)
			{
				var data = transport.Read(timeout);
				if (data == null) return null;

				var joined = new byte[pending.Length + data.Length];
				Array.Copy(pending, joined, pending.Length);
				Array.Copy(data, 0, joined, pending.Length, data.Length);
				pending = joined;
			}

			var report = new byte[ReportSize];
			Array.Copy(pending, report, ReportSize);
			var rest = new byte[pending.Length - ReportSize];
			Array.Copy(pending, ReportSize, rest, 0, rest.Length);
			pending = rest;
			return report;
		}

		public void Dispose()
		{
			transport.Dispose();
		}
	}
}
