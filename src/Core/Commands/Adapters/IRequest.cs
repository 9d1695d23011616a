namespace Core.Commands.Adapters
{
    /// <summary>
    /// A request that recognises its own reply.
    /// </summary>
    public interface IRequest
    {
        bool IsReply(byte[] reply);
    }
}
