/*
 * Holds one row's bytes, sized by the table's RowSize; its cells write column values straight into
 * them.
 */
using System;

namespace Core.Programmers
{
    /// <summary>
    /// One row of a DataMapTable: its bytes, written column by column.
    /// </summary>
    public class DataMapRow
    {
        private readonly DataMapTable table;
        private readonly byte[] data;

        public DataMapRow(DataMapTable table)
        {
            this.table = table;
            data = new byte[table.RowSize];
        }

        public byte[] Data
        {
            get { return data; }
        }

        public DataMapCell GetItem(int column)
        {
            return new DataMapCell(data, table.GetColumn(column));
        }

        public void SetMap(byte[] arr)
        {
            // Copies the lesser of the two lengths: with RowSize 4, a 2-byte input leaves bytes
            // 2-3 as they were, and a 6-byte input drops its last two.
            Array.Copy(arr, data, Math.Min(arr.Length, data.Length));
        }
    }
}
