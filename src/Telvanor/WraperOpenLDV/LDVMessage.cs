using Core;
using System;

namespace Telvanor.WraperOpenLDV
{
    public class LDVMessage : BaseMessage
	{
		/// <summary>
		/// A message of size bytes of data for the given offset; Data() is a native copy of them.
		/// </summary>
		public unsafe LDVMessage(byte[] data, int size, int offset)
		{
			this.data = data;
			this.length = size;
			this.offset = offset;
			this.buff = (sbyte*)UnmanagedMemory.Alloc((uint)Math.Max(size, 1));
			for (int i = 0; i < size; i++)
			{
				this.buff[i] = (sbyte)data[i];
			}
		}

		public LDVMessage(byte[] data, int size)
			: this(data, size, 0)
		{
		}

		unsafe ~LDVMessage()
		{
			UnmanagedMemory.free(this.buff);
		}

		/// <summary>
		/// Raw pointer next to the managed Array(); the two are separate fields and are not kept in
		/// step here.
		/// </summary>
		public unsafe sbyte* Data()
		{
			return this.buff;
		}

		public virtual byte[] Array()
		{
			return this.data;
		}

		/// <summary>
		/// Same value as Length(), given as a virtual member so it can be overridden.
		/// </summary>
		public virtual int GetLength()
		{
			return Length();
		}

		public virtual int GetOffset()
		{
			return this.offset;
		}

		public virtual IAddres GetAddres()
		{
			return this.address;
		}

		public int Length()
		{
			return this.length;
		}

		private unsafe sbyte* buff;
		private int offset;
	}
}
