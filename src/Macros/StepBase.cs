using Core.Commands.Params.CallbackParams;

namespace Macros
{
    /// <summary>
    /// One step of a macro.
    /// </summary>
    public abstract class StepBase
    {
        /// <summary>
        /// The outcome that the runner reports when the step has finished; null for a step that
        /// runs no command.
        /// </summary>
        public BaseWcfCommandResult Result { get; protected set; }

        public abstract void Execute();
    }
}
