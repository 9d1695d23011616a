namespace Core.Programmers
{
    /// <summary>
    /// One column of one row: writes a value into the row's bytes at once.
    /// </summary>
    public class DataMapCell
    {
        private readonly byte[] data;
        private readonly int[] column;

        internal DataMapCell(byte[] data, int[] column)
        {
            this.data = data;
            this.column = column;
        }

        /// <summary>
        /// Bits of the value beyond the column's width are dropped; the other bits of the byte stay.
        /// </summary>
        public void SetValue(byte value)
        {
            var byteOffset = column[2];
            if (column[0] == 1)
            {
                data[byteOffset] = value;
                return;
            }
            var bitOffset = column[3];
            var mask = ((1 << column[1]) - 1) << bitOffset;
            data[byteOffset] = (byte)((data[byteOffset] & ~mask) | ((value << bitOffset) & mask));
        }
    }
}
