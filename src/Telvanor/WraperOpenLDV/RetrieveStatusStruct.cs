using Telvanor.WraperOpenLDV;
using ldv;
using Core;


namespace Telvanor.WraperOpenLDV
{
	public partial class RetrieveStatusStruct : IRetrieveStatus
	{
		public RetrieveStatusStruct(BaseMessage ms)
		{
			byte[] data = ms.Data;
			// Counters are big-endian 16-bit pairs, so bytes 0x01,0x02 give 258. Data needs at
			// least 16 bytes.
			transmissionErrors = data[0] * 256 + data[1];
			layer2Received = data[10] * 256 + data[11];
			layer3Transmitted = data[14] * 256 + data[15];
		}
	}
}
