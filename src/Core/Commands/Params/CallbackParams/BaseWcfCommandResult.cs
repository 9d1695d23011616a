using System;

namespace Core.Commands.Params.CallbackParams
{
    /// <summary>
    /// The outcome of an integral command: the token of the run and the command's result code.
    /// </summary>
    public class BaseWcfCommandResult
    {
        public Guid CommandToken { get; set; }

        public int Result { get; set; }
    }
}
