/*
 * Extracts a node's identifier pair from a reply: the LON path first decodes the frame through
 * Message and requires a 21-byte payload, then bytes 0–5 become the NID and bytes 13–20 the PID.
 */
namespace BaseLonPackets
{
    using System;
    using BaseAdapter.Address;
    using Core;

    public static class PacketUtils
    {
        public static IAddres GetNidFromLonReplyArray(byte[] reply)
        {
            var message = new Message(reply);
            var data = message.Data;
            if ((data == null) || (data.Length != 0x15))
            {
                return null;
            }

            return GetNidFromReplyData(data);
        }

        /// <summary>
        /// Data shorter than 21 bytes throws from Array.Copy.
        /// </summary>
        public static IAddres GetNidFromReplyData(byte[] data)
        {
            var nidData = new byte[6];
            Array.Copy(data, nidData, nidData.Length);
            var pidData = new byte[8];
            Array.Copy(data, 13, pidData, 0, pidData.Length);
            var address = new ComAddress();
            address.SetNID(nidData);
            address.SetPID(pidData);
            return address;
        }
    }
}
