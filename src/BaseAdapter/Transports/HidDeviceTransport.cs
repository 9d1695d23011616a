/*
 * Finds a USB HID adapter by name and exchanges data with it through a HidStream. The constructor
 * looks the adapter up once and subscribes to device-list changes. Open retries the lookup every
 * 100 ms until OpenCloseTimeout runs out, then opens the stream. Write splits a buffer into output
 * reports and Read returns one input report. Any failure other than a read timeout closes the
 * stream, so IsOpen stays false until Open succeeds again. Device-list changes raise Inserted when
 * the adapter is found, or Removed when its file-system name is no longer listed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using BaseAdapterTransport.Core.Transport;
using Core.SApi;
using HidSharp;
using HidUtils;
using log4net;

namespace BaseAdapter.Transports
{
	/// <summary>
	/// USB HID-адаптер, найденный по имени (UsbAdapterUtils.GetHidDeviceName).
	/// </summary>
	/// <remarks>
	/// Write sends the data in output reports (Report ID 0, the last one padded with zeros); Read
	/// returns one input report without its Report ID byte.
	/// </remarks>
	public class HidDeviceTransport : IHidTransport
	{
		private static readonly ILog log = LogManager.GetLogger(
			MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Таймаут чтения и записи отчёта по умолчанию, мс.
		/// </summary>
		public const int DefaultTimeout = 3000;

		private readonly string deviceName;
		/// <summary>
		/// Both fields are read and replaced by the calls and by OnDeviceListChanged, so each
		/// method copies them to a local before use.
		/// </summary>
		private volatile HidDevice device;
		private volatile HidStream stream;
		private bool disposed;

		/// <param name="device">Имя адаптера, как его строит UsbAdapterUtils.GetHidDeviceName.</param>
		public HidDeviceTransport(string device)
		{
			if (String.IsNullOrWhiteSpace(device))
				throw new ArgumentException("The HID adapter name must not be empty", nameof(device));

			deviceName = device;
			OpenError = String.Empty;
			// A missing adapter is not an error here; the lookup only fills VendorId, ProductId
			// and ProductString early when the adapter is already attached.
			Find();
			DeviceList.Local.Changed += OnDeviceListChanged;
		}

		public event EventHandler Inserted;

		public event EventHandler Removed;

		/// <summary>
		/// How long Open waits for the adapter to be listed, ms.
		/// </summary>
		public int OpenCloseTimeout { get; set; } = DefaultTimeout;

		public string ChannelIdent => $"USB: {deviceName}";

		public bool IsOpen => !disposed && stream != null;

		public string OpenError { get; private set; }

		public string ProductString { get; private set; }

		public int VendorId => device?.VendorID ?? 0;

		public int ProductId => device?.ProductID ?? 0;

		public int Version => device?.ReleaseNumberBcd ?? 0;

		public bool Open()
		{
			if (IsOpen) return true;

			OpenError = String.Empty;
			var startTicks = Environment.TickCount;
			while (Find() == null)
			{
				if (startTicks.GetRemainderInterval(OpenCloseTimeout) <= 0)
				{
					OpenError = $"{ChannelIdent}: адаптер не подключен.";
					log.Debug(OpenError);
					return false;
				}
				Thread.Sleep(100);
			}

			try
			{
				if (!device.TryOpen(out HidStream opened))
				{
					OpenError = $"{ChannelIdent}: не удалось открыть адаптер.";
					log.Debug(OpenError);
					return false;
				}
				stream = opened;
				return true;
			}
			catch (Exception e)
			{
				OpenError = $"{ChannelIdent}: {e.Message}";
				log.Debug(OpenError, e);
				return false;
			}
		}

		public void Close()
		{
			// The field is cleared before the old stream is disposed, so a Write or Read that
			// starts afterwards sees null and returns false or null.
			var opened = stream;
			stream = null;
			opened.SafeSafeDispose();
		}

		public bool Write(byte[] buffer, int timeout = 0)
		{
			var opened = stream;
			if (opened == null || buffer == null) return false;

			try
			{
				var size = device.GetMaxOutputReportLength();
				opened.WriteTimeout = timeout > 0 ? timeout : DefaultTimeout;
				// Byte 0 of each report stays zero as the Report ID, so each report carries size -
				// 1 bytes. With size 65 and 100 bytes, reports start at offsets 0 and 64, and the
				// second carries 36 bytes followed by 28 zeros. An empty buffer sends nothing and
				// still returns true.
				for (var offset = 0; offset < buffer.Length; offset += size - 1)
				{
					var report = new byte[size];
					Array.Copy(buffer, offset, report, 1, Math.Min(size - 1, buffer.Length - offset));
					opened.Write(report);
				}
				return true;
			}
			catch (Exception e)
			{
				log.Debug($"{ChannelIdent}: не удалось отправить данные.", e);
				Close();
				return false;
			}
		}

		public byte[] Read(int timeout = 0)
		{
			var opened = stream;
			if (opened == null) return null;

			try
			{
				var report = new byte[device.GetMaxInputReportLength()];
				opened.ReadTimeout = timeout > 0 ? timeout : DefaultTimeout;
				var read = opened.Read(report, 0, report.Length);
				// The count read includes the Report ID byte, so 65 bytes read give 64 bytes of
				// data.
				return report.Skip(1).Take(read - 1).ToArray();
			}
			catch (TimeoutException)
			{
				return null;
			}
			catch (Exception e)
			{
				log.Debug($"{ChannelIdent}: не удалось прочитать данные.", e);
				Close();
				return null;
			}
		}

		public void Dispose()
		{
			if (disposed) return;
			disposed = true;
			DeviceList.Local.Changed -= OnDeviceListChanged;
			Close();
		}

		/// <summary>
		/// Looks the adapter up by name; keeps the device and its product string when found.
		/// </summary>
		private HidDevice Find()
		{
			var found = UsbAdapterUtils.GetHidDeviceByName(deviceName, out _, out var productName);
			if (found != null)
			{
				device = found;
				ProductString = productName;
			}
			return found;
		}

		private void OnDeviceListChanged(object sender, DeviceListChangedEventArgs e)
		{
			var known = device;
			if (known == null)
			{
				// Inserted is raised only when an unknown adapter turns up.
				if (Find() != null) Inserted?.Invoke(this, EventArgs.Empty);
				return;
			}

			var fsName = known.GetFileSystemName();
			// The adapter counts as removed only when no listed HID device has its file-system
			// name.
			if (DeviceList.Local.GetHidDevices().All(d => d.GetFileSystemName() != fsName))
			{
				device = null;
				Close();
				Removed?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
