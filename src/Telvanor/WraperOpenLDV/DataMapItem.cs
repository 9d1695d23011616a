using System.Runtime.InteropServices;

namespace Telvanor.WraperOpenLDV
{
    // фрагмент данных карты данных
    public class DataMapItem
    {
        // Конструктор для произвольной длинны
        // Принимает: 
        //  value Значение
        //  offset Смещение бита
        //  size Оступы длина занимаемая данными в байтах
        public unsafe DataMapItem(sbyte[] value, int offset, int size)
        {
            addres = offset;
            // Size is stored in bits, so a length of 3 bytes is kept as 24.
            this.size = size << 3;

            int len = size;
            // Exactly size bytes are allocated and copied, so value must hold at least size
            // elements or the copy throws.
            data = (byte*)UnmanagedMemory.Alloc((uint)len);

            for (int i = 0; i < len; ++i)
            {
                // Each sbyte is reinterpreted as its unsigned byte, so -1 is stored as 255.
                data[i] = (byte)value[i];
            }
        }

        // Для установки int (4 байта) данных
        // Принимает: 
        //  value Значение
        //  offset Смещение бита
        //  size Оступы длина занимаемая данными в байтах
        public unsafe DataMapItem(int value, int offset, int size)
        {
            // This overload sets offset, not addres, so addres keeps its default of zero.
            this.offset = offset;
            this.size = size << 3;
            
            // Four bytes are always allocated whatever size is passed; a size above 4 describes
            // more bytes than data holds.
            data = (byte*)UnmanagedMemory.Alloc(4u);
            // Little-endian order: 0x01020304 is stored as 04 03 02 01.
            data[0] = (byte)((value));
            data[1] = (byte)((value) >> 8);
            data[2] = (byte)((value) >> 16);
            data[3] = (byte)((value) >> 24);
            
        }

        // Для установки single byte поля данных
        // Принимает: 
        //  value Значение
        //  addres - номер байта  для установки в карте данных (распространяется на последующие байты )
        public unsafe DataMapItem(byte value, int addres)
        {

            this.addres = addres;
            // One byte is fixed at 8 bits.
            this.size = 8;
            // только 1 это на всякий случай больше байт не ставим
            data = (byte*)UnmanagedMemory.Alloc(1u);
            data[0] = value;
        }

        // Для установки single byte поля данных с выбором позиции
        // Принимает: 
        //  value Значение
        //  addres - номер байта  для установки в карте данных (распространяется на последующие байты )
        public unsafe DataMapItem(byte value, int addres,int offset ,int size)
        {
            
            this.addres = addres;
            this.offset = offset; // offset  представляет двоичное смещение.
            // Unlike the other overloads, size here is already in bits and is not shifted, so it
            // must be 8 or less to fit the single byte.
            this.size = size;  //  это размер данных в битах - ,
                               // поэтому данные <= 8 бит

            data = (byte*)UnmanagedMemory.Alloc(1u);
            data[0] = value;
        }

        // для установки  1 бита данных, addres это смешение элемента данного 
        // битах
        public unsafe DataMapItem([MarshalAs(UnmanagedType.U1)] bool value, int addres, int offset)
        {
            this.addres = addres;
            this.offset = offset;
            //  размер звполняем только битами для однго бита булево
            size = 1;
            data = (byte*)UnmanagedMemory.Alloc(1u);
            // Only the lowest bit carries the value, so true is stored as 1.
            data[0] = (byte)(value ? 1 : 0);
        }

        // Смещение байта
        public int Addres() {
            return this.addres;
        }

        // Смещение бита
        public int Offset() {
            return this.offset;
        }

        // Длина данных в битах
        public int Size() {
            return this.size;
        }

        // Данные
        public unsafe byte* Data()
        {
            return data;
        }

        // номер байта  для установки в карте данных (распространяется на последующие байты )
        int addres;

        // значение смещения возарастающее означает смещение вправо, при декодировании
        // оно означает смещение влево
        int offset;

        // длина данных
        int size;

        /// <summary>
        /// Unmanaged memory from UnmanagedMemory.Alloc; nothing in this class frees it.
        /// </summary>
        unsafe byte* data;

    }
}
