using System;

namespace Core.SApi
{
    /// <summary>
    /// The COM or TCP port of a com-wb adapter: adapter frames out, replies back. Where an int
    /// timeout is taken, 0 means the port's own default.
    /// </summary>
    public interface IPsAPI
    {
        bool IsOpen { get; }

        IntPtr HPort { get; }

        /// <summary>
        /// True while the channel to the adapter is encrypted.
        /// </summary>
        bool EncryptionMode { get; }

        bool Open();

        void Close();

        /// <summary>
        /// Reads size bytes of the adapter's own RAM from offset; null on failure.
        /// </summary>
        byte[] ReadRAM(int offset, int size, int timeout);

        /// <summary>
        /// Sends a packet to the network and returns the device's reply, or null.
        /// </summary>
        byte[] SendQueryAndGetReply(byte[] data);

        byte[] SendQueryAndGetReply(byte[] data, int timeout);

        /// <summary>
        /// Sends an adapter command and returns the adapter's answer, or null.
        /// </summary>
        byte[] ReadFromRS(byte[] data);

        byte[] ReadFromRS(byte[] data, int timeout);

        /// <summary>
        /// Sends a packet with no reply expected.
        /// </summary>
        bool Write(byte[] data);

        bool Write(byte[] data, int timeout);

        /// <summary>
        /// The next answer from the adapter, or null when none comes.
        /// </summary>
        byte[] Read(int timeout);

        void ClearBuff();

        /// <summary>
        /// The next 19-byte service-pin announcement, or null.
        /// </summary>
        byte[] ReadNID();
    }
}
