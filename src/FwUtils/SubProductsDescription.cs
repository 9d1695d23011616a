using System;

namespace FwUtils
{
    /// <summary>
    /// One product of a firmware package: its name, date, device and HEX files.
    /// </summary>
    public class SubProductsDescription
    {
        public SubProductsDescription(string name, DateTime date, int type, int subType, string localizationKey, HexDescription[] hexDescriptions)
        {
            Name = name;
            Date = date;
            Type = type;
            SubType = subType;
            LocalizationKey = localizationKey;
            HexDescriptions = hexDescriptions;
        }

        public string Name { get; }

        public DateTime Date { get; }

        public int Type { get; }

        public int SubType { get; }

        public string LocalizationKey { get; }

        public HexDescription[] HexDescriptions { get; }
    }
}
