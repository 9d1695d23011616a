using Core;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
	/// <summary>
	/// Выход из домена
	/// </summary>
	public class LeaveDomain:BaseServiceCommand,IRequest
	{
        /// <summary>
        /// Запрос на выход из домена <paramref name="index" />
        /// </summary>
        /// <param name="addres"></param>
        /// <param name="index">индекс домена в таблице DOMTABLE</param>
        /// <param name="authMode"></param>
		public LeaveDomain(IAddres addres, byte index,bool authMode) :base(addres,CommandType.SendPacket, authMode)
		{
			messageCode = MessageCode.NM_leave_domain;
			typeService = ServiceType.REQUEST;
			data = new byte[1];
			data[0] = index;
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

		/// <summary>
		/// Запрос на полный выход из домена
		/// </summary>
	    public LeaveDomain() : base(null, CommandType.UpdateDomain, false)
	    {
			messageCode = MessageCode.NM_update_domain;
			command = new byte[0x0f];
			int i;
			for (i = 0; i < 9; i++)
			{
				command[i] = 0x00;
			}
			for(i=0; i<6; i++)
			{
				command[i + 0x09] = 0xff;
			}
			command[0x08] = 0xff;
		}

		public bool IsReply(byte[] reply)
		{
            // Addressless, null or empty replies are all accepted.
            if((Addres == null) || (reply == null) || (reply.Length == 0)) return true;
			if ((reply.Length == 1) && (reply[0] == 0x10)) return false;
			if ((reply[0] & 0x80) == 0) return false;
			// A second byte other than 0x24 means the reply is not for this request.
			if ((reply.Length < 2) || (reply[1] != 0x24)) return false;
		    return true;
		}
	}
}
