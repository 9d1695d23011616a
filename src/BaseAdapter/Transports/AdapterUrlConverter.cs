using System;
using System.Security.Cryptography;
using System.Text;

namespace BaseAdapter.Transports
{
	/// <summary>
	/// Разбор строки подключения к панели:
	/// <c>scheme://[password@]address[/serial][?usb=device]</c>.
	/// </summary>
	/// <remarks>
	/// Schemes: "webi" (Ethernet through CryptoWebPort) and "ethernet+usb" (Ethernet with the USB
	/// adapter's packets), whose address is ip:port; "cloud", whose address is the serial number;
	/// "usb", whose address is not used. The path segment is the serial number of a cloud route
	/// besides the Ethernet one, and the query value "usb" (escaped) the name of a USB HID adapter.
	/// E.g. <c>webi://secret@127.0.0.1:5000/SN0001?usb=Maker%20RR-PRO%20s%2Fn%3A%201</c>.
	/// </remarks>
	public class AdapterUrlConverter
	{
		/// <summary>
		/// The host that <see cref="CorrectedUri"/> carries in place of the address; the channel
		/// factory puts ip:port there.
		/// </summary>
		public const string AddressPlaceholder = "adapter";

		public AdapterUrlConverter(Uri adapterUrl)
		{
			if (adapterUrl == null) throw new ArgumentNullException(nameof(adapterUrl));
			if (!adapterUrl.IsAbsoluteUri) throw new ArgumentException("Not an absolute URI", nameof(adapterUrl));

			var scheme = adapterUrl.Scheme.ToLowerInvariant();
			var password = Uri.UnescapeDataString(adapterUrl.UserInfo);
			var serialInPath = Uri.UnescapeDataString(adapterUrl.AbsolutePath.Trim('/'));
			var connection = new AdapterConnectionDto
			{
				UsbDevice = GetQueryValue(adapterUrl.Query, "usb"),
				SerialNumber = serialInPath.Length != 0 ? serialInPath : null
			};

			switch (scheme)
			{
				case "webi":
				case "ethernet+usb":
					connection.ConnectionIpAddr = adapterUrl.Host.Length != 0 ? adapterUrl.Host : null;
					connection.ConnectionIpPort = adapterUrl.Port > 0 ? adapterUrl.Port : (int?)null;
					connection.ForceUsbScheme = scheme == "ethernet+usb";
					break;
				case "cloud":
					connection.SerialNumber = adapterUrl.Host.Length != 0 ? adapterUrl.Host : connection.SerialNumber;
					break;
				case "usb":
					break;
				default:
					throw new ArgumentException($"Unknown connection scheme: {adapterUrl.Scheme}", nameof(adapterUrl));
			}

			ConnectionParams = connection;
			using (var md5 = MD5.Create())
			{
				ConnectionPasswordMd5Code = md5.ComputeHash(Encoding.UTF8.GetBytes(password));
			}
			CorrectedUri = new Uri($"{scheme}://{adapterUrl.UserInfo}@{AddressPlaceholder}/");
		}

		public AdapterConnectionDto ConnectionParams { get; }

		/// <summary>
		/// MD5 (16 bytes) of the connection password, UTF-8; of the empty string when none is given.
		/// </summary>
		public byte[] ConnectionPasswordMd5Code { get; }

		/// <summary>
		/// <c>scheme://[password]@adapter/</c>: the connection URI with the address taken out.
		/// </summary>
		public Uri CorrectedUri { get; }

		private static string GetQueryValue(string query, string key)
		{
			foreach (var pair in query.TrimStart('?').Split('&'))
			{
				var eq = pair.IndexOf('=');
				if (eq > 0 && String.Equals(pair.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
				{
					return Uri.UnescapeDataString(pair.Substring(eq + 1));
				}
			}
			return null;
		}
	}
}
