using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AgentManager;
using Core;
using Core.Events;
using Core.Managment;
using Core.tree;
using Engine;
using Engine.Sweepers;
using Macros;

namespace Examples
{
    /// <summary>
    /// agents [plug-in folder]: starts the agent framework as the host program does, with the
    /// sample agent plug-in (examples/SampleAgent, copied to the agents folder beside this program),
    /// then reports a state change, an event and a segment start. The agent prints what it gets;
    /// on the segment start it sends a command and prints the reply.
    /// </summary>
    public static class AgentsExample
    {
        private static readonly Guid SampleAgentGuid = new Guid("6A1B5C3E-2F4D-4E8A-9B7C-1D2E3F405162");

        public static int Run(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agents");

            // The configuration: one system, one segment with its controller and a partition.
            var system = new SystemTreeNode { Info = new BaseCustomInfo("System", 1) };
            var segment = system.Add(new SegmentTreeNode { Info = new BaseCustomInfo("Segment", 1) });
            segment.Add(new ControllerTreeNode { Info = new ControllerInfo("Controller", 1, "KSG-0001") });
            var partition = segment.Add(new LonPartitionTreeNode { Info = new BaseCustomInfo("Partition", 1) });
            ApplicationManager.Instance.GetDataController().AddSystem(system);

            var manager = new AgentManager.AgentManager(folder);
            manager.InitializeAgentsByInfo(new[]
            {
                new BaseExternalAgentInfo(SampleAgentGuid, new Dictionary<string, object> { { "Name", "sample" }, { "ArmPartition", 1 } })
            });
            Console.WriteLine($"program: {manager.GetAllAgents().Count} agent(s) loaded from {folder}");
            ApplicationManager.Instance.RegisterAgentManager(manager);
            AgentsSweeperManager.Instance.RegisterManagementSweeper();
            MacrosRunner.Instance.Start();

            var stepFinished = new ManualResetEventSlim();
            MacrosRunner.Instance.AfterFinnishStep += (macroGuid, result, commandResult) => stepFinished.Set();
            var partitionSweeper = ApplicationManager.Instance.GetManagmentSweeper(SweeperType.Partition);

            Console.WriteLine("program: partition 1 is in alarm");
            partitionSweeper.ChangeCondition(partition.Guid, ManagmentItemCondition.Alarm, ManagmentItemEvent.Alarm);

            Console.WriteLine("program: an event from device 5 of the segment");
            ApplicationManager.Instance.GetHardwareEventManager().ReportEvents(new[]
            {
                new SegmentEvent(segment.Guid, 12, DateTime.Now, 5, new byte[] { 0x0C, 0x05, 0x01 }) { DevType = 22, DevSubType = 1 }
            });
            // The events sweeper passes events on every 200 ms.
            Thread.Sleep(500);

            Console.WriteLine("program: the segment starts");
            partitionSweeper.StartSegment(segment.Guid);
            var replied = stepFinished.Wait(5000);

            AgentsSweeperManager.Instance.Dispose();
            MacrosRunner.Instance.TerminateThread();
            manager.Dispose();
            Console.WriteLine(replied ? "program: done" : "program: the command got no reply");
            return replied ? 0 : 1;
        }
    }
}
