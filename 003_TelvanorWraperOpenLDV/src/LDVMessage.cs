using Core;
using System;

namespace Telvanor.WraperOpenLDV
{
    public class LDVMessage : BaseMessage
	{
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
