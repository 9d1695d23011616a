using System;

namespace FwUtils
{
    /// <summary>
    /// One HEX file of a product: revision, date, load order, file name and chip.
    /// </summary>
    public class HexDescription
    {
        public HexDescription(int revision, DateTime date, int order, string path, string chip)
        {
            Revision = revision;
            Date = date;
            Order = order;
            Path = path;
            Chip = chip;
        }

        public int Revision { get; }

        public DateTime Date { get; }

        public int Order { get; }

        public string Path { get; }

        public string Chip { get; }
    }
}
