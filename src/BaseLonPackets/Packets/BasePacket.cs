/*
 * Base of every packet: it holds the target address and the transport command type. GetData(arr)
 * frames a body by putting commandType in front of it as one byte.
 */
using Core;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
	public abstract class BasePacket
	{
		protected byte[] array;
		private IAddres addres;
        protected CommandType commandType;

		public abstract byte[] GetData();

		public IAddres Addres
		{
            get { return addres; }
			set { addres = value; }
		}

        protected BasePacket(IAddres addres)
		{
			this.addres = addres;
		}

		protected byte[] GetData(byte[] arr)
		{
			// The result is one byte longer than the body, for example a 5-byte body gives
			// commandType followed by its 5 bytes, and it is also kept in the array field.
			array = new byte[arr.Length + 1];
            array[0] = (byte)commandType;
            System.Array.Copy(arr, 0, array, 1, arr.Length);
            return array;
        }
    }
}
