/*
 * Keeps a zero-filled block of size bytes in unmanaged memory. Bit helpers set or clear one bit at
 * a time, and GetMap copies the bytes out into a managed array.
 */
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.ConstrainedExecution;

namespace Telvanor.WraperOpenLDV
{
    // Класс карты данных и методы
    public class DataMap
    {
        /// <summary>
        /// mask1[off] has only bit off set, with off 0 as the lowest bit, and mask0[off] is its
        /// complement; for off 3 these are 8 and 247.
        /// </summary>
        private static byte[] mask1 = new byte[] { 1, 2, 4, 8, 16, 32, 64, 128 };
        private static byte[] mask0 = new byte[] { 254, 253, 251, 247, 239, 223, 191, 127 };


        /// <summary>
        /// byte_num and off are not range-checked; off must be 0 to 7 and byte_num below size.
        /// </summary>
        private unsafe void setup_bit(int byte_num, int off)
        {
            byte src = mask1[off];
            *(byte_num + data) = (byte)(*(byte_num + data) | src);
        }

        private unsafe void clear_bit(int byte_num, int off)
        {
            byte src = mask0[off];
            *(byte_num + data) = (byte)(*(byte_num + data) & src);
        }

        // конструктор принимает смещения размер карты данных
        public unsafe DataMap(int size, int offset)
        {
            
            this.data = (byte*)UnmanagedMemory.Alloc((uint)size);

            for (int i = 0; i < size; ++i)
            {
                data[i] = 0;
            }
            this.size = size;
            this.offset = offset;
        }

        // возвращается заполняем массив данным
        public unsafe byte[] GetMap()
        {
            int length = this.size;
            int i;
            byte[] return_value;

            return_value = new byte[length];
           
            for (i = 0; i < length; ++i)
            {
                // Each call returns a fresh copy, so changes to the returned array do not reach
                // the map.
                return_value[i] = data[i];
            }
            return return_value;
        }

        private int offset;
        private int size;
        private unsafe byte* data;
    }
}
