using Core;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
	/// <summary>
	/// Запрос версии
	/// </summary>
	/// <remarks>
	/// Стр 101: 4.11.1.1.9 Команда LNM_get_revision_request (Запрос версии)
	/// Стр 101: 4.11.1.1.10 Команда LNM_get_revision_response (Ответ на запрос версии)
	/// </remarks>
	class GetVersion : BaseCommand, IRequest
	{
		private const byte size = 0x02;

		/// <summary>
		/// Has no address, so it is a direct memory read; the 3 command bytes are the read
		/// arguments.
		/// </summary>
		public GetVersion() : base(null, false)
		{
            commandType = CommandType.ReadMem;
            command = new byte[3];
            command[0] = 0x00;
			command[1] = 0x00;
			command[2] = size;
		}

		public bool IsReply(byte[] reply)
		{
            // Only the addressless form checks the reply length, which must be 2 bytes.
            if (Addres == null && reply.Length != size)
			    {
					return false;
			    }
			return true;
		}
	}
}
