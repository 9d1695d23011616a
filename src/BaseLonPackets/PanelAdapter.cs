using System.Collections.Generic;
using BaseLonPackets.Transport;
using Core;
using Core.Adapters;
using Core.DeviceTypes;
using HidUtils;

namespace BaseLonPackets
{
    /// <summary>
    /// The com-wb adapter of a panel, reached over Ethernet, the cloud or USB: its port is a
    /// PanelPort over the channel that the adapter name (a connection string) asks for.
    /// </summary>
    public class PanelAdapter : BaseComWebiAdapter
    {
        /// <summary>
        /// Device type of the panels in bits 0-4 of the adapter's identity byte.
        /// </summary>
        private const int PanelDeviceType = 0x1C;

        private readonly AdapterDescription description = new AdapterDescription();

        /// <summary>
        /// How the adapter is reached, as the transport channel factory describes it.
        /// </summary>
        public override AdapterDescription Description
        {
            get { return description; }
        }

        /// <summary>
        /// The attached USB adapters, by the names that open them.
        /// </summary>
        public override List<string> EnumDevice()
        {
            return UsbAdapterUtils.Enum();
        }

        public override void Open(string name)
        {
            CreatePort(name);
            Opening();
        }

        /// <summary>
        /// Opens the adapter at the given address; a given key turns encryption on with it.
        /// </summary>
        public override void OpenWithAddress(string name, IAddres addres, byte[] key)
        {
            CreatePort(name);
            OpeningWithAddress(addres);
            if (key != null)
            {
                CheckEncryption(key);
            }
        }

        public override AdapterTypesEnum GetAdapterType()
        {
            return AdapterTypesEnum.Lon;
        }

        /// <summary>
        /// The first two bytes of adapter RAM: the identity byte of a panel, then the version.
        /// </summary>
        protected override bool CheckAdapterType(byte[] array)
        {
            return array != null && array.Length == 2 && (array[0] & (int)DeviceType.MASK) == PanelDeviceType;
        }

        private void CreatePort(string name)
        {
            Close();
            portName = name;
            port = new PanelPort(name, description);
        }
    }
}
