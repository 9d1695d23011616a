using System.Collections.Generic;

namespace Core.Programmers
{
    /// <summary>
    /// A table of fixed-size rows whose columns are bit fields; a subclass declares the columns
    /// and builds its rows.
    /// </summary>
    public abstract class DataMapTable
    {
        private readonly int rowSize;
        private readonly DataMapRow[] rows;
        private readonly Dictionary<int, int[]> columns = new Dictionary<int, int[]>();

        protected DataMapTable(DataMapType type, int rowSize, int tableOffset, int rows)
        {
            MapType = type;
            this.rowSize = rowSize;
            TableOffset = tableOffset;
            this.rows = new DataMapRow[rows];
        }

        protected DataMapType MapType { get; }

        /// <summary>
        /// Where the table starts in the device's memory.
        /// </summary>
        protected int TableOffset { get; }

        internal int RowSize
        {
            get { return rowSize; }
        }

        /// <summary>
        /// wholeByte 1: the column is the whole byte at byteOffset; otherwise it is bitWidth bits
        /// of that byte from bitOffset up.
        /// </summary>
        protected void SetColumn(int index, int wholeByte, int bitWidth, int byteOffset, int bitOffset)
        {
            columns[index] = new[] { wholeByte, bitWidth, byteOffset, bitOffset };
        }

        protected void SetRow(int index, DataMapRow row)
        {
            rows[index] = row;
        }

        internal int[] GetColumn(int index)
        {
            return columns[index];
        }

        public abstract byte[] GetMap();

        public abstract void SetMap(byte[] arr);
    }
}
