using System;
using System.Collections.Generic;
using System.Linq;
using Core.Commands.Params.CallbackParams;
using Core.SApi.Threading;

namespace Macros
{
    /// <summary>
    /// Runs macro step sets in order on its own worker and reports each finished step through
    /// AfterFinnishStep.
    /// Stand-in: carrying out an integral command is where the controllers would be commanded, and
    /// no controller is here: each integral-command step is reported finished with Success and
    /// result 0 (see MacroExecutionIntegralCommandStep).
    /// </summary>
    public class MacrosRunner : MainCustomThread
    {
        private static readonly Lazy<MacrosRunner> Lazy = new Lazy<MacrosRunner>(() => new MacrosRunner());

        private readonly Queue<KeyValuePair<Guid, StepBase[]>> stepSets = new Queue<KeyValuePair<Guid, StepBase[]>>();
        private volatile bool started;

        public static MacrosRunner Instance => Lazy.Value;

        /// <summary>
        /// Raised with the step set's Guid, the step's result and its command outcome.
        /// </summary>
        public event Action<Guid, MacroExecutor.StepResults, BaseWcfCommandResult> AfterFinnishStep;

        /// <summary>
        /// True from Start until the worker is terminated.
        /// </summary>
        public bool Running
        {
            get { return started && !Terminate; }
        }

        public override int MainSleepInterval
        {
            get { return 50; }
        }

        public void Start()
        {
            if (Running) return;
            RunThread();
            started = true;
        }

        /// <summary>
        /// Queues the steps as one set, which runs once the sets before it have run. The value
        /// (the set's priority) does not change that order here.
        /// </summary>
        public void StartStepsSetImmediately(IEnumerable<StepBase> steps, uint value)
        {
            lock (stepSets)
            {
                stepSets.Enqueue(new KeyValuePair<Guid, StepBase[]>(Guid.NewGuid(), steps.ToArray()));
            }
        }

        protected override void BaseThreadMethod(object syncObj, object[] parameters)
        {
            while (!Terminate)
            {
                StillAlive();
                KeyValuePair<Guid, StepBase[]> stepSet;
                while (TryTake(out stepSet))
                {
                    foreach (var step in stepSet.Value)
                    {
                        var stepResult = MacroExecutor.Execute(step);
                        AfterFinnishStep?.Invoke(stepSet.Key, stepResult, step.Result);
                        StillAlive();
                    }
                }
                if (WorriedSleep(MainSleepInterval)) break;
            }
        }

        private bool TryTake(out KeyValuePair<Guid, StepBase[]> stepSet)
        {
            lock (stepSets)
            {
                stepSet = stepSets.Count > 0 ? stepSets.Dequeue() : default(KeyValuePair<Guid, StepBase[]>);
                return stepSet.Value != null;
            }
        }
    }
}
