using System.Linq;
using System.Reflection;
using Core.Commands.Params.CallbackParams;
using Core.SApi;
using log4net;

namespace Macros
{
    /// <summary>
    /// Runs an integral command on the container's objects.
    /// Stand-in: this is where the controllers would be commanded, and no controller is here, so
    /// the command counts as carried out with result 0.
    /// </summary>
    public class MacroExecutionIntegralCommandStep : StepBase
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ExecutingCommandContainer container;

        public MacroExecutionIntegralCommandStep(ExecutingCommandContainer container)
        {
            this.container = container;
            Result = new BaseWcfCommandResult { CommandToken = container.CommandToken, Result = 0 };
        }

        public override void Execute()
        {
            Log.InfoFormat("Integral command {0} on {1}", container.CommandGuid, string.Join(", ", container.ObjectsFor.Select(pair => pair.First)));
        }
    }
}
