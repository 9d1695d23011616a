using BaseAdapter.Exceptions;
using Core;

namespace BaseLonPackets
{
	/// <summary>
	/// Статистика ошибок и состояния транспортного уровня устройства LONWORKS 
	/// </summary>
	/// <remarks>
	/// Стр 40: 4.11.1.1.7 Команда NM_retrieve_status (Запрос статуса)
	/// Стр 41: 4.11.1.1.8 Команда NM_retrieve_status_response (Ответ на статус)
	/// </remarks>
	public partial class RetrieveStatusStruct : IRetrieveStatus
	{
		public RetrieveStatusStruct(byte[] data)
		{
			// A status reply is exactly 29 bytes; anything else is treated as a failed read.
			if (data == null || data.Length != 29)
			{
				throw new ReadAdapterException();
			}
			// Counters are stored big-endian, high byte first; for example bytes 0x01 0x02 give
			// 258.
			transmissionErrors = 0x100*data[0] + data[1];
			layer2Received = 0x100 * data[15] + data[16];
			layer3Transmitted = 0x100 * data[19] + data[20];
		}
	}
}
