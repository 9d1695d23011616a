/*
 * Wraps a stored OpenLDVni object with helpers for building send addresses, checking reply codes
 * and writing memory on network nodes. The public write methods only forward to eight underlying
 * writer methods. The FillAddress overloads fill a send-address block byte by byte. They pick a
 * six-byte ID form when the node address or number is zero, and a node-and-subnet form otherwise.
 * One overload also has a subnet-only form for number 1 with certain commands.
 */
using System;
using ldv;
using Telvanor.WraperOpenLDV;
using Core;

namespace Telvanor.WraperOpenLDV
{
    public partial class OpenLDVtools : IDisposable
    {
		/// <summary>
		/// Set once by the constructor. Dispose never releases it.
		/// </summary>
		protected OpenLDVni m_oNi;

		public OpenLDVtools(OpenLDVni oNi)
		{
			m_oNi = oNi;
		}

		private void ReleaseManaged()
		{
		}
		
		/// <summary>
		/// ReleaseManaged is empty, so disposal frees nothing here. Subclasses can override this
		/// method to add cleanup.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseManaged();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        protected bool IsSuccessResponse(sbyte requestCode, sbyte responseCode)
        {
            // The two codes must match except in bits 0x60, and those bits in the response must be
            // exactly 0x20. Request 0x0D passes with response 0x2D but fails with 0x6D.
            return ((requestCode ^ responseCode) & ~0x60) == 0 && (responseCode & 0x60) == 0x20;
        }

        public IntPtr Local()
        {
            unsafe
            {
                return (IntPtr)UnmanagedMemory.LocalNode;
            }
        }

        public IAddres QueryDomain(IAddres addres, int index, bool authMode)
        {
            unsafe
            {
                var domainEntry = new OutParam();
                // If the query returns false, the method returns null instead of an address.
                if (QueryDomain(addres, (uint)index, domainEntry, authMode))
                {
                    return new LonAddress(domainEntry.GetDomainId(), domainEntry.GetDomainIdLength(), domainEntry.GetSubnetId(), domainEntry.GetNodeId());
                }
            }
            return null;
        }

		/// <summary>
		/// WriteROM and WriteROMMainInt share one writer, as do WriteRAM and WriteRAMMainInt.
		/// WriteExtROM shares with WriteROMMainExt, and WriteExtRAM with WriteRAMMainExt. Each RF
		/// writer has one public name.
		/// </summary>
		public bool WriteROM(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteMainIntROM(addres, msg, authMode);
		}

		public bool WriteRAM(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteMainIntRAM(addres, msg, authMode);
		}

		public bool WriteExtROM(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteMainExtROM(addres, msg, authMode);
		}

		public bool WriteExtRAM(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteMainExtRAM(addres, msg, authMode);
		}

		public bool WriteRAMMainInt(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteMainIntRAM(addres, msg, authMode);
		}

		public bool WriteROMMainInt(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteMainIntROM(addres, msg, authMode);
		}

		public bool WriteRAMMainExt(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteMainExtRAM(addres, msg, authMode);
		}

		public bool WriteROMMainExt(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteMainExtROM(addres, msg, authMode);
		}

		public bool WriteRAMRfInt(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteRfIntRAM(addres, msg, authMode);
		}

		public bool WriteROMRfInt(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteRfIntROM(addres, msg, authMode);
		}

		public bool WriteRAMRfExt(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteRfExtRAM(addres, msg, authMode);
		}

		public bool WriteROMRfExt(IAddres addres, LDVMessage msg, bool authMode)
		{
			return this.WriteRfExtROM(addres, msg, authMode);
		}

		private unsafe void FillAddress(IAddres addres, ldv.SendAddrDtl* addr)
        {
            // Bytes are written by offset over the struct: offsets 0 to 10 in the ID form, 0 to 4
            // in the node form.
            byte* raw = (byte*)addr;
            if (addres.NodeAddres == 0)
            {
                raw[0] = 2;
                raw[1] = 0;
                raw[2] = 0x53;
                raw[3] = 10;
                raw[4] = 0;

                for (int j = 0; j < 6; j++)
                {
                    // Copies the six ID bytes to offsets 5 through 10.
                    raw[5 + j] = addres.GetNID()[j];
                }
            }
            else
            {
                // Clearing bit 7 and then merging leaves raw[1] equal to the node address's low
                // seven bits, so node 0x85 gives 0x05.
                raw[1] &= 0x7F;
                raw[0] = 1;
                raw[2] = 0x53;
                raw[3] = 8;
                byte nodeAddress = addres.NodeAddres;
                raw[1] = (byte)(((raw[1] ^ nodeAddress) & 0x7F) ^ raw[1]);
                raw[4] = addres.SegmentAddres;
            }
        }


		private unsafe void FillAddress(IAddres addres, int comand, ldv.SendAddrDtl* addr)
        {
            byte* raw = (byte*)addr;
            if (addres.GetNumber() == 0)
            {
                raw[0] = 2;
                raw[1] = 0;
                raw[2] = 0x53;
                raw[3] = 10;
                raw[4] = 0;
                for (int j = 0; j < 6; j++)
                {
                    raw[5 + j] = addres.GetNID()[j];
                }
                return;
            }

            // Number 1 uses the subnet-only form only for the listed command codes. Any other
            // command falls through to the node form below.
            if (addres.GetNumber() == 1)
            {
                switch (comand)
                {
                    case 32:
                    case 35:
                    case 36:
                    case 37:
                    case 38:
                    case 46:
                        raw[0] = 130;
                        raw[1] = 0;
                        raw[2] = 82;
                        raw[3] = 37;
                        raw[4] = (byte)addres.GetSubnet();
                        return;
                }
            }

            raw[1] &= 0x7F;
            raw[0] = 1;
            raw[2] = 0x53;
            raw[3] = 8;
            int number = addres.GetNumber();
            // This is the same merge as in the other overload, so number 200 (0xC8) stores 0x48.
            raw[1] = (byte)(((raw[1] ^ number) & 0x7F) ^ raw[1]);
            raw[4] = (byte)addres.GetSubnet();
        }

    }
}
