/*
 * Turns an adapter connection string into a TransportHolder over a TransportCollaborator that
 * holds every transport the string describes. A string that does not parse as an adapter URI is
 * treated as a legacy USB device identifier and yields one HID transport. Otherwise it fills the
 * display description, then tries a cloud transport for a serial number, an Ethernet transport for
 * an IP address and a HID transport for a USB device, in that order. A failure in one is logged
 * and the others are still tried, and OpenAdapterException is thrown when none was added.
 */
using System;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Telvanor.Configuration;
using BaseAdapter.Exceptions;
using Core.Adapters;
using Core.SApi;
using log4net;
using BaseAdapter.Transports;
using BaseAdapterTransport.Core.Transport.Impl;
using HidSharp;
using IHidInformation = BaseAdapterTransport.Core.Transport.IHidInformation;

namespace BaseAdapterTransport.Core.Transport
{
	public class TransportChannelFactory : ITransportChannelFactory
	{
		private static readonly ILog Log = LogManager.GetLogger(
			MethodBase.GetCurrentMethod().DeclaringType);

		public ITransportChannel CreateTransportChannel(string adapterName,
			AdapterDescription description, out IHidInformation hidInformation)
		{
			var transportCollaborator = new TransportCollaborator();

			// The holder is built around the collaborator first; transports are added to the
			// collaborator afterwards.
			var transportHolder = new TransportHolder(transportCollaborator, 60000, 31000);

			var usbFallback = false;
			AdapterConnectionDto connectionDto = null;
			AdapterUrlConverter urlConverter = null;
			try
			{
				// Both the Uri constructor and AdapterUrlConverter may throw; either failure
				// switches to the legacy USB path.
				urlConverter = new AdapterUrlConverter(new Uri(adapterName));
				connectionDto = urlConverter.ConnectionParams;
			}
			catch (Exception)
			{
				usbFallback = true;
				Log.Debug("Панель-Х-ПРО: не удалось разобрать" +
					" Ethernet|Cloud|USB параметры подключения по схеме." +
					" Возможно это открытие в старом стиле по USB-идентификатору.");
			}

			const string groupMsg = ("Здесь мы не должны оказаться, т.к." +
				" далее данные для подключения д.б. уже разобраны по схеме.");

			// По-старому заголовку: добавляем и возвращаем USB, иначе позже добираем.
			if (usbFallback)
			{
				try
				{
					Log.Debug("Панель-Х-ПРО: пробуем открыть по" +
						$" старой USB-схеме. Строка подключения: {adapterName}.");
					// An exception while creating the HID transport is logged and replaced by
					// OpenAdapterException; on success only this transport is registered, and the
					// description shows USB with the raw string.
					var usbDevice = new HidDeviceTransport(adapterName)
					{ /* не знаем ничего о продолжительности */ OpenCloseTimeout = 2000 };

					description.Name = "USB";
					description.ConnectionString = adapterName;

					hidInformation = usbDevice;
					transportCollaborator.AddTransport(usbDevice);
					return transportHolder;
				}
				catch (Exception e)
				{
					Log.Debug("Панель-Х-ПРО: по старой USB-схеме" +
						" не удалось открыть соединение. Строка подключения:" +
						$" {adapterName}.", e);
					throw new OpenAdapterException
						("Не найден транспорт для открытия адаптера");
				}
			}

			// These guards assert that parsing succeeded before the parsed values are used.
			Check.Ensure(!usbFallback, groupMsg);
			Check.EnsureNotNull(connectionDto, groupMsg);
			Check.EnsureNotNull(urlConverter, groupMsg);

			// описание подключения для отображения
			{
				try
				{
					description.Name = "Ethernet";

					string preferredScheme = null;

					// Scheme choice: IP with port wins ("ethernet+usb" when ForceUsbScheme is set,
					// otherwise "webi"), then a USB device ("usb"), then a serial number
					// ("cloud"). With none of them the text starts with "://".
					if (connectionDto.ConnectionIpAddr != null &&
						connectionDto.ConnectionIpPort != null)
					{
						preferredScheme =
							connectionDto.ForceUsbScheme ?
							"ethernet+usb" :
							"webi";
					}

					if (preferredScheme == null &&
						!String.IsNullOrEmpty(connectionDto.UsbDevice))
					{
						preferredScheme =  "usb";
					}

					if (preferredScheme == null &&
						!String.IsNullOrEmpty(connectionDto.SerialNumber))
					{
						preferredScheme =  "cloud";
					}

					var descr = new StringBuilder();
					descr.AppendFormat("{0}://", preferredScheme);

					var ibDefinedConnection = false;
					if (connectionDto.ConnectionIpAddr != null &&
						connectionDto.ConnectionIpPort != null)
					{
						descr.AppendFormat("{0}:{1}",
							connectionDto.ConnectionIpAddr,
							connectionDto.ConnectionIpPort);

						ibDefinedConnection = true;
					}
					if (!String.IsNullOrEmpty(connectionDto.UsbDevice))
					{
						if (ibDefinedConnection)
						{
							descr.Append("/");
						}
						descr.AppendFormat("{0}", connectionDto.UsbDevice);
						ibDefinedConnection = true;
					}
					if (!String.IsNullOrEmpty(connectionDto.SerialNumber))
					{
						if (ibDefinedConnection)
						{
							descr.Append("/");
						}
						descr.Append(connectionDto.SerialNumber);
					}

					description.ConnectionString = descr.ToString();
				}
				catch (Exception e)
				{
					Log.Debug("Панель-Х-ПРО: не удалось" +
						" сформировать человеко-читаемое описание" +
						" Ethernet|Cloud|USB подключения.", e);
				}
			}

			// Each transport is tried in its own try block, so a bad cloud part does not stop the
			// Ethernet or USB parts.
			try
			{
				if (!String.IsNullOrEmpty(urlConverter.ConnectionParams.SerialNumber))
				{
					// CloudProxy normalizes the serial itself, while the log line below only
					// strips spaces; the channel goes through CryptoUsb with the password MD5 from
					// the URI and then UsbWrapper.
					var cloudProxy = new CloudProxy(urlConverter.ConnectionParams.SerialNumber);
					transportCollaborator.AddTransport(new UsbWrapper(
						new CryptoUsb(cloudProxy, urlConverter.ConnectionPasswordMd5Code)));
					Log.DebugFormat("{0} адаптер добавлен, SN: {1}",
						nameof(CloudProxy), urlConverter.ConnectionParams.SerialNumber.Replace(" ", String.Empty));
				}
			}
			catch (Exception e)
			{
				Log.Debug("Панель-Х-ПРО: не удалось" +
					" разобрать Cloud-параметры подключения по схеме.", e);
			}

			try
			{
				if (!String.IsNullOrEmpty(urlConverter.ConnectionParams.ConnectionIpAddr))
				{
					// Replaces each "@" followed by word characters and "/" in the corrected URI
					// with "@ip:port/", so WebPort gets the concrete address; e.g. "…@panel/…"
					// becomes "…@ip:port/…".
					var sConcreteUrl = Regex.Replace(urlConverter.CorrectedUri.AbsoluteUri,
						@"@(\w+)/",
						String.Format("@{0}:{1}/",
							urlConverter.ConnectionParams.ConnectionIpAddr,
							urlConverter.ConnectionParams.ConnectionIpPort));
					var uri = new Uri(sConcreteUrl);
					var webPort = new WebPort(uri);
					// ForceUsbScheme wraps the Ethernet port the same way as the cloud channel;
					// otherwise CryptoWebPort uses it directly.
					if (urlConverter.ConnectionParams.ForceUsbScheme)
					{
						transportCollaborator.AddTransport(new UsbWrapper(
							new CryptoUsb(webPort, urlConverter.ConnectionPasswordMd5Code)));
						Log.DebugFormat("Ethernet/USB адаптер добавлен: {0}", uri);
					}
					else
					{
						transportCollaborator.AddTransport(new CryptoWebPort(
							webPort, urlConverter.ConnectionPasswordMd5Code, true));
						Log.DebugFormat("{0} адаптер добавлен: {1}",
							nameof(CryptoWebPort), uri);
					}
				}
			}
			catch (Exception e)
			{
				Log.Debug("Панель-Х-ПРО: не удалось" +
					" разобрать Ethernet-параметры подключения по схеме.", e);
			}

			// hidInformation stays null unless a USB device is given.
			hidInformation = null;
			try
			{
				var usbDevice = connectionDto.UsbDevice;
				if (usbDevice != null)
				{
					var usb = new HidDeviceTransport(usbDevice)
						{ /* не знаем ничего о продолжительности */ OpenCloseTimeout = 2000 };

					// The description switches to USB only when no cloud or Ethernet transport was
					// added before.
					if (transportCollaborator.Count == 0)
					{
						description.Name = "USB";
						description.ConnectionString = usbDevice;
					}

					hidInformation = usb;
					transportCollaborator.AddTransport(usb);
				}
			}
			catch (Exception e)
			{
				Log.Debug("Панель-Х-ПРО: не удалось" +
					" разобрать USB-параметры подключения по новой схеме.", e);
			}

			// Reached with an empty collaborator when every part was missing or failed to build.
			if (transportCollaborator.Count == 0)
			{
				throw new OpenAdapterException
					("Не найден транспорт для открытия адаптера");
			}
			return transportHolder;
		}
	}
}
