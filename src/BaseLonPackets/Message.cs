/*
 * Turns a raw LON reply frame into a Message by reading the service type, addressing mode and
 * payload from fixed header positions; the second constructor keeps a byte array unchanged. The
 * adapter's query methods wrap each reply this way, and PacketUtils reads the resulting Data to
 * extract node identifiers.
 */
namespace BaseLonPackets
{
    #region

    using System;
    using BaseAdapter.Address;
    using BaseLonPackets.Packets;
    using Core;

    #endregion


    public class Message : BaseMessage
    {
        private ServiceType typeService;

        private AddresType typeAddres;

        /// <summary>
        /// Type of Service
        /// </summary>
        public ServiceType TypeService
        {
            get { return typeService; }
            set { typeService = value; }
        }

        /// <summary>
        /// Type of addressing
        /// </summary>
        public AddresType TypeAddres
        {
            get { return typeAddres; }
            set { typeAddres = value; }
        }

        /// <summary>
        /// Message LON
        /// </summary>
        /// <param name="array">array of bytes</param>
        public Message(byte[] array)
        {
            try
            {
                if (array == null)
                {
                    return;
                }

                // A null or empty array, or a lone 0x10 byte, returns before address is assigned,
                // so address and data keep their base defaults.
                if ((array.Length == 0) || ((array.Length == 1) && (array[0] == 0x10)))
                {
                    return;
                }

                address = new ComAddress();
                // Got the answer
                if ((array[0] & 0x80) == 0)
                {
                    // With the high bit of byte 0 clear, only an empty address is kept and no
                    // payload is extracted.
                    return;
                }

                // Bits 3 and 4 of byte 2 select the addressing mode, and only subnet/node mode
                // fills the address, from bytes 3 and 4.
                var addrFlag = (byte)((array[2] >> 3) & 0x03);
                var startValue = 8;
                switch (addrFlag)
                {
                    case 0: 
                        typeAddres = AddresType.SubnetNode;
                        address = new ComAddress(new byte[] {}, array[3], array[4]);
                        break;
                    case 1: 
                        typeAddres = AddresType.Tag;
                        break;
                    case 2: 
                        typeAddres = AddresType.BroadcastGroup;
                        break;
                    case 3: 
                        typeAddres = AddresType.NeuronID;
                        break;
                }

                // The low two bits of byte 0 select the service type.
                switch ((byte)(array[0] & 0x03))
                {
                    case 0: typeService = ServiceType.ACKN;
                        break;
                    case 1: typeService = ServiceType.UNACKD_RPT;
                        break;
                    case 2: typeService = ServiceType.UNACKD;
                        break;
                    case 3: typeService = ServiceType.REQUEST;
                        break;
                }

                if (array[1] == 9)
                {
                    // When byte 1 is 9, byte 8 holds the payload length minus one and the payload
                    // follows it; for example, array[8] = 4 copies five bytes starting at index 9.
                    var payloadLength = array[startValue++] + 1;

                    data = new byte[payloadLength];
                    Array.Copy(array, startValue, data, 0, payloadLength);
                }
                else
                {
                    // Any other frame keeps every byte from index 5 onward as its payload.
                    startValue = 5;
                    data = new byte[array.Length - startValue];
                    Array.Copy(array, startValue, data, 0, data.Length);
                }
            }
            catch
            {
                // A frame too short for the indices read above ends here with data null, which
                // GetNidFromLonReplyArray treats as no result.
                data = null;
            }
        }

        /// <summary>
        /// The raw flag is not read, the whole array is copied, and a null array throws.
        /// </summary>
        public Message(byte[] array, bool raw)
        {
            data = new byte[array.Length];
            Array.Copy(array, data, array.Length);
        }
    }
}
