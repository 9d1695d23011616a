namespace Core.DeviceTypes
{
    /// <summary>
    /// Описание устройства из каталога: тип, подтип и имя.
    /// </summary>
    public class DeviceDescription
    {
        /// <summary>
        /// A catalogue entry.
        /// </summary>
        public DeviceDescription(int type, int subType, string name, string nameLocKey)
        {
            Type = type;
            SubType = subType;
            Name = name;
            NameLocKey = nameLocKey;
        }

        /// <summary>
        /// The description of a controller from its identity byte, split the way the segment
        /// controller's RAM is read: bits 0-4 are the device type and bits 5-7 the subtype within
        /// it, the layout the HEX identity records use.
        /// </summary>
        public DeviceDescription(int type, int subType)
        {
            Type = type;
            SubType = subType;
        }

        public string Name { get; }

        public string NameLocKey { get; }

        public int Type { get; }

        public int SubType { get; }

        /// <summary>
        /// Панель-2-ПРО (0x1C, 2 in the USB adapter table).
        /// </summary>
        public bool IsPanel2Pro()
        {
            return Type == 0x1C && SubType == 2;
        }

        /// <summary>
        /// РР-И ПРО (LON, 5 in the USB adapter table).
        /// </summary>
        public bool IsRRI()
        {
            return Type == (int)DeviceType.LON && SubType == 5;
        }

        /// <summary>
        /// РР-И-ПРОx2 (0x1C, 0 in the USB adapter table).
        /// </summary>
        public bool IsRRI2()
        {
            return Type == 0x1C && SubType == 0;
        }

        /// <summary>
        /// РРОП (LON, DT_RROP).
        /// </summary>
        public bool IsRropi()
        {
            return Type == (int)DeviceType.LON && SubType == (int)DeviceSubtype.DT_RROP;
        }
    }
}
