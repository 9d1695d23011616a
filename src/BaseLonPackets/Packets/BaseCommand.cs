/*
 * Builds the body of a network-management request for the node in Addres. GetData writes the
 * message code into byte 0. It ORs the service and address-mode bits into byte 1 and fills the
 * address bytes. It may set the authentication bit, then copies the payload at dataOffset.
 * BasePacket.GetData adds the transport byte in front. Subclasses must allocate command large
 * enough for the header plus data before GetData runs, and with no Addres the command array is
 * framed exactly as the subclass filled it.
 */
using System;
using BaseLonPackets.Transport;
using Core;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
	public abstract class BaseCommand: BasePacket
	{
		protected byte[] data;
		protected byte[] command;
		protected int dataOffset;
		protected ServiceType typeService;
		protected AddresType typeAddres;
		protected MessageCode messageCode;
		protected bool authMode;
		protected byte cmd;

		public byte Command { get { return cmd; } }

		public ServiceType TypeService
		{
			get { return typeService; }
		}

		protected BaseCommand(IAddres addres, bool authMode) : base(addres)
		{
			this.authMode = authMode;
		}

		protected void SetType(MessageCode type)
		{
			this.command[0] = (byte)type;
		}

    protected void SetServiceType(ServiceType type)
    {
      byte serviceBits = 0;
      // Service mode lands in bits 5-6 of byte 1: ACKN 0, UNACKD_RPT 32 (0x20), UNACKD 64 (0x40),
      // REQUEST 96 (0x60); an unlisted value leaves those bits clear.
      switch (type)
			{
			case ServiceType.ACKN:
					serviceBits = 0;
					break;
			case ServiceType.UNACKD_RPT:
					serviceBits = 32;
					break;
			case ServiceType.UNACKD:
					serviceBits = 64;
					break;
			case ServiceType.REQUEST:
					serviceBits = 96;
					break;
			}
			command[1] |= serviceBits;
		}

		protected virtual bool SetAddres(AddresType type)
		{
			if (Addres == null)
			{
				return false;
			}
			byte addressBits = 0;
			// Address mode lands in bits 3-4 of byte 1 and fixes dataOffset. The three short forms
			// fill bytes 2-3 and start data at 4. NeuronID copies the Nid from byte 3 and starts
			// data at 9, which is why subclasses size command as data + 9 in that case. It returns
			// false for a null Addres or an unlisted mode.
			switch (type)
			{
			case AddresType.SubnetNode:
					addressBits = 0;
					command[2] = this.Addres.SegmentAddres;
					command[3] = this.Addres.NodeAddres;
					dataOffset = 4;
					break;
			case AddresType.Tag:
					addressBits = 8;
					this.command[2] = this.Addres.SegmentAddres;
					this.command[3] = 0;
					dataOffset = 4;
					break;
			case AddresType.BroadcastGroup:
					addressBits = 16;
					this.command[2] = this.Addres.SegmentAddres;
					this.command[3] = 0x80;
					dataOffset = 4;
					break;
			case AddresType.NeuronID:
					addressBits = 24;
					this.command[2] = this.Addres.SegmentAddres;
					Array.Copy(this.Addres.Nid, 0, command, 3, this.Addres.Nid.Length);
					dataOffset = 9;
					break;
			default:
			    return false;
            }
			command[1] |= addressBits;
            return true;
        }

        protected void SetAuthMode()
		{
			// Bit 1 of byte 1 marks authentication. It is set only when authMode is on and byte 0
			// holds a code of 0x30 or higher, so SetType must already have run.
			if (authMode && command[0] >= 0x30)
			{
				command[1] |= 0x2;
			}
		}

		protected void SetData(byte[] dataArray)
		{
			Array.Copy(dataArray, 0, command, dataOffset, dataArray.Length);
		}

		public override byte[] GetData()
		{
			if (Addres != null)
                {
				// The order matters: SetAuthMode reads byte 0 written by SetType, and SetData
				// needs the dataOffset chosen by SetAddres.
				SetType(messageCode);
				SetServiceType(typeService);
				SetAddres(typeAddres);
				SetAuthMode();
                if (data != null)
					SetData(data);
            }
			return base.GetData(command);
		}
	}
}
