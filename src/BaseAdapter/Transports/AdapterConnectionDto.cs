namespace BaseAdapter.Transports
{
	/// <summary>
	/// Параметры подключения к панели, разобранные из строки подключения.
	/// </summary>
	public class AdapterConnectionDto
	{
		/// <summary>
		/// IP-адрес Ethernet-порта панели, или null.
		/// </summary>
		public string ConnectionIpAddr { get; set; }

		/// <summary>
		/// TCP-порт Ethernet-порта панели, или null.
		/// </summary>
		public int? ConnectionIpPort { get; set; }

		/// <summary>
		/// Ethernet with the USB adapter's packets (scheme "ethernet+usb") instead of the plain channel.
		/// </summary>
		public bool ForceUsbScheme { get; set; }

		/// <summary>
		/// Имя USB HID-адаптера (как его строит UsbAdapterUtils.GetHidDeviceName), или null.
		/// </summary>
		public string UsbDevice { get; set; }

		/// <summary>
		/// Серийный номер панели в облаке, или null.
		/// </summary>
		public string SerialNumber { get; set; }
	}
}
