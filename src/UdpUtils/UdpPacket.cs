using System;
using System.Collections.Generic;

namespace UdpUtils
{
    /// <summary>
    ///     UDP пакет
    /// </summary>
    public class UdpPacket
    {
        /// <summary>
        ///     Размер типа данных пакета
        /// </summary>
        private const byte dataTypeSize = 1;

        /// <summary>
        ///     Размер номер части пакета
        /// </summary>
        private const byte partNumberSize = 2;

        /// <summary>
        ///     Размер номера пакета
        /// </summary>
        private const byte packetNumberSize = 8;

        /// <summary>
        ///     Размер заголовка
        /// </summary>
        private const byte prefixSize = 19;

        /// <summary>
        ///     Данные из пакета
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        ///     Длина UDP полезной передачи
        /// </summary>
        public short UdpPacketLength { get; private set; }

        /// <summary>
        ///     Идентификатор типа пакета
        /// </summary>
        public byte DataType { get; private set; }

        /// <summary>
        ///     Индекс пакета
        /// </summary>
        public long PacketNumber { get; private set; }

        /// <summary>
        ///     Номер порции в пакете
        /// </summary>
        public short PartNumber { get; private set; }

        /// <summary>
        ///     Всего порций в пакете
        /// </summary>
        public short Count { get; private set; }
        
        /// <summary>
        ///     Конструктор, с разбором на кусочки                
        /// </summary>
        /// <param name="udpBytes"></param>
        public UdpPacket(byte[] udpBytes)
        {
            // A datagram shorter than the 19-byte header is rejected with ArgumentException.
            // Exactly 19 bytes gives an empty Data.
            if (udpBytes == null || udpBytes.Length < prefixSize)
            {
                throw new ArgumentException("Длина UDP пакета меньше размера заголовка", nameof(udpBytes));
            }

            UdpPacketLength = (short)(udpBytes.Length - prefixSize);

            Data = new byte[udpBytes.Length - prefixSize];
            Array.Copy(udpBytes, prefixSize, Data, 0, Data.Length);

            // Header layout: byte 0 is the data type, bytes 1–8 the packet number, 9–10 the part
            // number and 11–12 the part count. Bytes 13–18 are not read here, and GetPackets
            // leaves them zero.
            DataType = udpBytes[0];

            // BitConverter uses the machine's byte order, so sender and receiver must share it.
            PacketNumber = BitConverter.ToInt64(udpBytes, dataTypeSize);
            PartNumber = BitConverter.ToInt16(udpBytes, dataTypeSize + packetNumberSize);
            Count = BitConverter.ToInt16(udpBytes, dataTypeSize + packetNumberSize + partNumberSize);
        }

        /// <summary>
        ///     Разбивка пакета на куски
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="udpPacketLength"></param>
        /// <param name="dataType"></param>
        /// <param name="dataNumber"></param>
        public static Dictionary<int, byte[]> GetPackets(
            byte[] bytes,
            short udpPacketLength,
            byte dataType,
            long dataNumber)
        {

            var result = new Dictionary<int, byte[]>();

            // Вычисляем необходимое количество пакетов Udp
            var count = bytes.Length / udpPacketLength;
            // Rounds up: 3000 bytes at 1400 per part give 2 full parts plus 200 left over, so
            // count is 3. Empty input gives count 0 and an empty result.
            if (bytes.Length % udpPacketLength > 0)
            {
                count++;
            }

            // Наполняем коллекцию пакетов
            for (short index = 0; index < count; index++)
            {
                var start = index * udpPacketLength;
                // Only the last part can be shorter. In the example above it carries 200 bytes in
                // a 219-byte datagram.
                var length = Math.Min(udpPacketLength, bytes.Length - start);

                // Создаем Udp-пакет
                var packet = new byte[prefixSize + length];
                packet[0] = dataType;
                Array.Copy(BitConverter.GetBytes(dataNumber), 0, packet, dataTypeSize, packetNumberSize);
                Array.Copy(BitConverter.GetBytes(index), 0, packet, dataTypeSize + packetNumberSize, partNumberSize);
                // count is an int, yet only its first two bytes go into the 16-bit Count field. On
                // a little-endian machine these are its low half.
                Array.Copy(
                    BitConverter.GetBytes(count),
                    0,
                    packet,
                    dataTypeSize + packetNumberSize + partNumberSize,
                    partNumberSize);
                Array.Copy(bytes, start, packet, prefixSize, length);

                result.Add(index, packet);
            }

            return result;
        }
    }
}
