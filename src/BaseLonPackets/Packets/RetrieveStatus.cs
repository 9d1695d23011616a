/*
 * Local status retrieval with an empty command. IsReply accepts only a reply of exactly 29 bytes.
 */
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
    public class RetrieveStatus : BaseServiceCommand, IRequest
    {
        
        public RetrieveStatus()
            :base(null, CommandType.RetrieveStatus, false)
        {
            command = new byte[] { };     
        }

        public bool IsReply(byte[] arr)
        {
            if (arr == null || arr.Length != 29)
                return false;

            return true;
        }
    }
}
