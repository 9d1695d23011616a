/*
 * Configuration-data query in three forms. With no address it is a local QueryConfigData command
 * with an empty body. With an address it sends NM_query_cnfg as a REQUEST. That request reads 0x19
 * (25) bytes from offset 0, or one byte at a given offset. IsReply checks the answer for the
 * chosen form, and GetReplyData takes one byte out of it.
 */
using BaseLonPackets.Transport;
using Core;
using Core.Commands.Adapters;
using System;

namespace BaseLonPackets.Packets
{
	public class QueryConfigData: BaseCommand,IRequest
  {
    public QueryConfigData() : base(null, false)
    {
      commandType = CommandType.QueryConfigData;
      command = new byte[0];
    }

    public QueryConfigData(IAddres addres, bool authMode) : base(addres,authMode)
    {
      commandType = CommandType.SendPacket;
      typeService = ServiceType.REQUEST;
      messageCode = MessageCode.NM_query_cnfg;
      // The payload is 0x02, then two offset bytes, both 0 here, then the count 0x19.
      data = new byte[4];
      data[0] = 0x02;
      data[1] = 0;
      data[2] = 0;
      data[3] = 0x19;
      if (addres.NodeAddres == 0)
      {
        typeAddres = AddresType.NeuronID;
        command = new byte[data.Length + 9];
      }
      else
      {
        typeAddres = AddresType.SubnetNode;
        command = new byte[data.Length + 4];
      }
    }

    public QueryConfigData(IAddres addres, int offset, bool authMode) : base(addres,authMode)
    {
      commandType = CommandType.SendPacket;
      typeService = ServiceType.REQUEST;
      messageCode = MessageCode.NM_query_cnfg;
      data = new byte[4];
      data[0] = 0x02;
      data[1] = 0;
      // The offset is cast to a byte and the byte before it stays 0, so only offsets 0-255 can be
      // expressed.
      data[2] = (byte) offset;
      data[3] = 1;
      if (addres.NodeAddres == 0)
      {
        typeAddres = AddresType.NeuronID;
        command = new byte[data.Length + 9];
      }
      else
      {
        typeAddres = AddresType.SubnetNode;
        command = new byte[data.Length + 4];
      }
    }

		public bool IsReply(byte[] reply)
		{
            // An addressed reply must be non-empty, not a lone 0x10, and have bit 7 of byte 0 set.
            // It must also carry 0x2D in byte 1 when longer than one byte, so a single byte with
            // bit 7 set still passes.
            if (Addres != null)
			{
				if ((reply == null) || (reply.Length == 0)) return false;
				if ((reply.Length == 1) && (reply[0] == 0x10)) return false;
				if ((reply[0] & 0x80) == 0) return false;
				if ((reply.Length > 1) && (reply[1] != 0x2D)) return false;
            }
			else
			{
                // The local form accepts only a reply of exactly 25 bytes.
                if (reply.Length != 25) return false;
            }
			return true;
		}

        /// <summary>
        /// Один байт данных ответа со смещением 5
        /// </summary>
        public byte[] GetReplyData(byte[] reply)
		{
            // Copies the byte at index 5, so the reply needs at least 6 bytes or Array.Copy
            // throws.
            if (reply == null) return null;
            byte[] data = new byte[1];
            Array.Copy(reply, 5, data, 0, 1);
			return data;
		}
	}
}
