using System;
using System.Reflection;
using log4net;

namespace Macros
{
    /// <summary>
    /// Carries out a macro's steps.
    /// </summary>
    public static class MacroExecutor
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public enum StepResults
        {
            Success,
            Failure
        }

        /// <summary>
        /// Success, or Failure when the step throws.
        /// </summary>
        public static StepResults Execute(StepBase step)
        {
            try
            {
                step.Execute();
                return StepResults.Success;
            }
            catch (Exception e)
            {
                Log.Error("Macro step failed", e);
                return StepResults.Failure;
            }
        }
    }
}
