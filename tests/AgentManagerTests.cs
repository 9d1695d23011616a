/*
 * Drives AgentManager, ApplicationManager, the management sweepers and the macro runner together,
 * with test agents loaded as plug-ins from a temporary folder. The fixture builds one system tree
 * and one manager holding agents A and B. Both agents report each call through the fixture's
 * Record callback into one locked list. Tests trigger a command, a condition change, hardware
 * events or a segment start and stop. They then read that list, waiting with WaitForBoth where
 * delivery is asynchronous and reading at once where the tests expect the call to have reached the
 * agents already. Since the fixture and the singletons are shared, a test that stops the macro
 * runner restarts it before it ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Core;
using Agent.Core.Data;
using AgentManager;
using Core;
using Core.Events;
using Core.Managment;
using Core.tree;
using Engine;
using Engine.Sweepers;
using Macros;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    /// <summary>
    /// An agent plug-in of the tests' own: it hands everything it gets to the "Record" action of
    /// its settings, as (agent name, what, payload).
    /// </summary>
    [Export(typeof(IAgentFactory))]
    [ExportMetadata("PluginGuid", "0B7E1C2D-3A4F-4B5C-8D6E-7F8091A2B3C4")]
    [ExportMetadata("Description", "recording agent")]
    public class RecordingAgentFactory : IAgentFactory
    {
        /// <summary>
        /// Every call makes a fresh agent, so each matched info gets its own RecordingAgent.
        /// </summary>
        public IAgent CreateAgent(IAgentManager agentManager) => new RecordingAgent();
    }

    /// <summary>
    /// Inherits CreateAgent unchanged; only its PluginGuid metadata differs, which gives the
    /// plug-in folder a second plug-in from the same assembly.
    /// </summary>
    [Export(typeof(IAgentFactory))]
    [ExportMetadata("PluginGuid", "1C8F2D3E-4B50-4C6D-9E7F-8091A2B3C4D5")]
    [ExportMetadata("Description", "second recording agent")]
    public class SecondRecordingAgentFactory : RecordingAgentFactory
    {
    }

    /// <summary>
    /// Reports each call as a (name, what, payload) triple. Batches are copied with ToArray, so
    /// Records&lt;T&gt; can match them as arrays.
    /// </summary>
    public class RecordingAgent : IAgent, IDisposable
    {
        /// <summary>
        /// A no-op default, so a call that arrives before Initialize does not throw on a null
        /// delegate.
        /// </summary>
        private Action<string, string, object> record = (agent, what, payload) => { };
        private string name;

        public void Initialize(IDictionary<string, object> dict)
        {
            // Both keys must be in the dictionary; Info supplies them, and a missing key makes the
            // cast or lookup throw.
            record = (Action<string, string, object>)dict["Record"];
            name = (string)dict["Name"];
            record(name, "Initialize", dict);
        }

        /// <summary>
        /// Records under the name in the new dictionary but does not store it, so later records,
        /// Dispose included, still use the name from Initialize.
        /// </summary>
        public void Reinitialize(IDictionary<string, object> dict) => record((string)dict["Name"], "Reinitialize", dict);
        public void BuildConfigurationTree(ICollection<Entity> array) { }
        public void UpdateConfigurationTree(ICollection<Entity> array) { }
        public void UpdateGeoData(ICollection<GeoData> data) { }
        public void SetState(IEnumerable<EntityState> states) => record(name, "SetState", states.ToArray());
        public void SendEvents(IEnumerable<EntityEvent> events) => record(name, "SendEvents", events.ToArray());
        public void SendCommandReplies(IEnumerable<CommandReply> commandReplies) => record(name, "SendCommandReplies", commandReplies.ToArray());
        /// <summary>
        /// The payload is the UID string alone, which the segment start and stop test matches with
        /// Records&lt;string&gt;.
        /// </summary>
        public void ControllerConnected(ControllerEntity controllerEntity) => record(name, "ControllerConnected", controllerEntity.UID);
        public void ControllerDisconnected(ControllerEntity controllerEntity) => record(name, "ControllerDisconnected", controllerEntity.UID);
        public void Payload<T>(Guid integralGuid, T @object) { }
        /// <summary>
        /// The payload is null, which no Records&lt;T&gt; query can match, since a null fails the
        /// is T test.
        /// </summary>
        public void Dispose() => record(name, "Dispose", null);
    }

    /// <summary>
    /// The program's start, once for the class (AgentsSweeperManager is a singleton): the
    /// configuration, an AgentManager over a plug-in folder with two recording agents, registered
    /// with ApplicationManager, the agents' sweeper and the macro runner.
    /// </summary>
    public class AgentManagerFixture : IDisposable
    {
        /// <summary>
        /// These must equal the PluginGuid metadata of the two factories. An info with any other
        /// GUID creates no agent, as the first test shows.
        /// </summary>
        public static readonly Guid FirstPlugin = new Guid("0B7E1C2D-3A4F-4B5C-8D6E-7F8091A2B3C4");
        public static readonly Guid SecondPlugin = new Guid("1C8F2D3E-4B50-4C6D-9E7F-8091A2B3C4D5");
        /// <summary>
        /// The controller UID of the one controller in the tree; replies and events for this
        /// segment carry it.
        /// </summary>
        public const string Uid = "KSG-T1";

        /// <summary>
        /// Written by the agents from whatever thread calls them and read by the tests, so every
        /// access holds its lock.
        /// </summary>
        private readonly List<Tuple<string, string, object>> records = new List<Tuple<string, string, object>>();

        public AgentManagerFixture()
        {
            // A fresh folder per fixture holding a copy of this test assembly, which contains both
            // factories, and broken.dll, which is text and not an assembly.
            PluginFolder = Path.Combine(Path.GetTempPath(), "AgentManagerTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(PluginFolder);
            var assembly = typeof(RecordingAgentFactory).Assembly.Location;
            File.Copy(assembly, Path.Combine(PluginFolder, Path.GetFileName(assembly)));
            File.WriteAllText(Path.Combine(PluginFolder, "broken.dll"), "not an assembly");

            // System, then one segment holding the controller, partition 1 and a LON partition
            // group, plus a global group directly under the system. The tests reach these nodes
            // through ApplicationManager by GUID or by the controller UID.
            var system = new SystemTreeNode { Info = new BaseCustomInfo("System", 1) };
            Segment = system.Add(new SegmentTreeNode { Info = new BaseCustomInfo("Segment", 1) });
            Segment.Add(new ControllerTreeNode { Info = new ControllerInfo("Controller", 1, Uid) });
            Partition = Segment.Add(new LonPartitionTreeNode { Info = new BaseCustomInfo("Partition", 1) });
            LonGroup = Segment.Add(new LonPartitionGroupTreeNode { Info = new BaseCustomInfo("LonGroup", 1) });
            GlobalGroup = system.Add(new GlobalPartitionGroupTreeNode { Info = new BaseCustomInfo("Group", 1) });
            ApplicationManager.Instance.GetDataController().AddSystem(system);

            Manager = new AgentManager.AgentManager(PluginFolder);
            // Both agents get the same Record callback, so all records land in one list, told
            // apart by the names A and B.
            Manager.InitializeAgentsByInfo(new[] { Info(FirstPlugin, "A", Record), Info(SecondPlugin, "B", Record) });
            ApplicationManager.Instance.RegisterAgentManager(Manager);
            AgentsSweeperManager.Instance.RegisterManagementSweeper();
            MacrosRunner.Instance.Start();
        }

        public string PluginFolder { get; }
        public AgentManager.AgentManager Manager { get; }
        public SegmentTreeNode Segment { get; }
        public BaseTreeNode Partition { get; }
        public BaseTreeNode LonGroup { get; }
        public BaseTreeNode GlobalGroup { get; }

        /// <summary>
        /// Builds an info whose dictionary carries the Name and Record keys that
        /// RecordingAgent.Initialize reads.
        /// </summary>
        public static BaseExternalAgentInfo Info(Guid plugin, string name, Action<string, string, object> record)
        {
            return new BaseExternalAgentInfo(plugin, new Dictionary<string, object> { { "Name", name }, { "Record", record } });
        }

        /// <summary>
        /// The payloads of type T recorded as what, by agent, that match.
        /// </summary>
        public List<Tuple<string, T>> Records<T>(string what, Func<T, bool> match)
        {
            lock (records)
            {
                // Keeps records whose kind equals what and whose payload is a T passing match, and
                // returns them as a new list built under the lock.
                return records.Where(r => r.Item2 == what && r.Item3 is T && match((T)r.Item3))
                              .Select(r => Tuple.Create(r.Item1, (T)r.Item3)).ToList();
            }
        }

        /// <summary>
        /// Waits up to 5 s until both agents have recorded a match.
        /// </summary>
        public List<Tuple<string, T>> WaitForBoth<T>(string what, Func<T, bool> match)
        {
            // Polls every 50 ms, at most 100 times, until two distinct agent names have a match.
            // On timeout it still returns what it found, so the caller's assertions report the
            // failure.
            for (var i = 0; i < 100 && Records(what, match).Select(r => r.Item1).Distinct().Count() < 2; i++)
            {
                Thread.Sleep(50);
            }
            return Records(what, match);
        }

        /// <summary>
        /// Called by every agent, possibly concurrently with Records, hence the lock.
        /// </summary>
        private void Record(string agent, string what, object payload)
        {
            lock (records)
            {
                records.Add(Tuple.Create(agent, what, payload));
            }
        }

        public void Dispose()
        {
            // Stops the sweeper and the macro runner, disposes the manager, and only then deletes
            // the plug-in folder with everything in it.
            AgentsSweeperManager.Instance.Dispose();
            MacrosRunner.Instance.TerminateThread();
            Manager.Dispose();
            Directory.Delete(PluginFolder, true);
        }
    }

    /// <summary>
    /// Runs through AgentManager and AgentsSweeperManager as the program joins them. The tests of
    /// this class run one after another, on the fixture's one start.
    /// </summary>
    public class AgentManagerTests : IClassFixture<AgentManagerFixture>
    {
        /// <summary>
        /// xUnit passes the same fixture to every test of the class, so records accumulate across
        /// tests; each query filters by a request ID, event type or GUID that only one test uses.
        /// </summary>
        private readonly AgentManagerFixture fixture;

        public AgentManagerTests(AgentManagerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void PluginAgentsAreCreatedPerKnownInfoReinitializedAndDisposed()
        {
            // A separate manager and callback, so this test's records stay out of the fixture's
            // shared list.
            var seen = new List<Tuple<string, string>>();
            Action<string, string, object> record = (agent, what, payload) => seen.Add(Tuple.Create(agent, what));
            // The folder also holds broken.dll, which is skipped.
            var manager = new AgentManager.AgentManager(fixture.PluginFolder);

            // A second info for the same plug-in is skipped, and the infos after it are still loaded.
            manager.InitializeAgentsByInfo(new[] { AgentManagerFixture.Info(AgentManagerFixture.FirstPlugin, "one", record), AgentManagerFixture.Info(Guid.NewGuid(), "unknown", record),
                AgentManagerFixture.Info(AgentManagerFixture.FirstPlugin, "again", record), AgentManagerFixture.Info(AgentManagerFixture.SecondPlugin, "three", record) });
            // One agent per plug-in: the unknown GUID and the second FirstPlugin info add none.
            Assert.Equal(2, manager.GetAllAgents().Count);
            // A known plug-in is reinitialized under the new name; an unknown GUID is ignored
            // without throwing.
            manager.ReinitializeAgentByInfo(AgentManagerFixture.Info(AgentManagerFixture.FirstPlugin, "two", record));
            manager.ReinitializeAgentByInfo(AgentManagerFixture.Info(Guid.NewGuid(), "unknown", record));
            manager.Dispose();

            // Dispose is recorded as one rather than two, because Reinitialize does not replace
            // the stored name.
            Assert.Equal(new[] { Tuple.Create("one", "Initialize"), Tuple.Create("three", "Initialize"), Tuple.Create("two", "Reinitialize"), Tuple.Create("one", "Dispose"), Tuple.Create("three", "Dispose") }, seen);
        }

        [Fact]
        public void CommandRequestRunsOnTheMacroRunnerAndItsReplyReachesTheAgents()
        {
            // Command 0 on object type 0, number 1, for the fixture's controller, which holds
            // partition 1.
            fixture.Manager.SendCommandRequest(new CommandRequest { RequestId = 41, Command = 0, ObjType = 0, Numbers = new[] { 1 }, ControllerUid = AgentManagerFixture.Uid });

            // The reply comes later, from the macro runner, so this waits for both agents instead
            // of reading at once.
            var replies = fixture.WaitForBoth<CommandReply[]>("SendCommandReplies", batch => batch.Any(reply => reply.RequestId == 41));
            Assert.Equal(new[] { "A", "B" }, replies.Select(r => r.Item1).OrderBy(a => a));
            Assert.All(replies, r => Assert.Equal(0, r.Item2.Single().ErrorCode));
            Assert.All(replies, r => Assert.Equal(AgentManagerFixture.Uid, r.Item2.Single().ControllerUid));
        }

        [Fact]
        public void CommandsThatCannotStartAreAnsweredAtOnce()
        {
            // Reads without waiting, so each refusal must reach the agents before
            // SendCommandRequest returns. First throws if none has.
            int ErrorCode(int requestId) => fixture.Records<CommandReply[]>("SendCommandReplies", batch => batch.Any(reply => reply.RequestId == requestId)).First().Item2.Single().ErrorCode;

            // No command for output groups: 252.
            fixture.Manager.SendCommandRequest(new CommandRequest { RequestId = 52, Command = 0, ObjType = 2, Numbers = new[] { 1 }, ControllerUid = AgentManagerFixture.Uid });
            Assert.Equal(252, ErrorCode(52));
            // A macro ID that the segment does not hold, a controller that no segment has, and a partition
            // number that the segment does not hold: 251.
            fixture.Manager.SendCommandRequest(new CommandRequest { RequestId = 51, Command = 100, ObjType = 4, Numbers = new[] { 99 }, ControllerUid = AgentManagerFixture.Uid });
            Assert.Equal(251, ErrorCode(51));
            fixture.Manager.SendCommandRequest(new CommandRequest { RequestId = 50, Command = 0, ObjType = 0, Numbers = new[] { 1 }, ControllerUid = "KSG-NONE" });
            Assert.Equal(251, ErrorCode(50));
            fixture.Manager.SendCommandRequest(new CommandRequest { RequestId = 54, Command = 0, ObjType = 0, Numbers = new[] { 99 }, ControllerUid = AgentManagerFixture.Uid });
            Assert.Equal(251, ErrorCode(54));

            // With the runner stopped the command cannot be queued and is answered with 253. The
            // finally block restarts the runner so the later tests of the shared fixture still
            // have one.
            MacrosRunner.Instance.TerminateThread();
            try
            {
                fixture.Manager.SendCommandRequest(new CommandRequest { RequestId = 53, Command = 0, ObjType = 0, Numbers = new[] { 1 }, ControllerUid = AgentManagerFixture.Uid });
                Assert.Equal(253, ErrorCode(53));
            }
            finally
            {
                MacrosRunner.Instance.Start();
            }
        }

        [Fact]
        public void PartitionConditionChangeReachesEveryAgentAsEntityState()
        {
            var id = fixture.Partition.Guid;
            // The partition sweeper passes the change on to the agents before ChangeCondition
            // returns, since the records are read right after without waiting.
            ApplicationManager.Instance.GetManagmentSweeper(SweeperType.Partition).ChangeCondition(id, ManagmentItemCondition.Alarm, ManagmentItemEvent.Alarm);

            var states = fixture.Records<EntityState[]>("SetState", batch => batch.Any(state => state.Id == id));
            Assert.Equal(new[] { "A", "B" }, states.Select(r => r.Item1).OrderBy(a => a));
            // Both agents got the same batch, so the first record stands for either.
            var entityState = states[0].Item2.Single();
            Assert.Equal("Alarm", entityState.FinalState);
            Assert.Equal(new Dictionary<string, bool> { { "Alarm", true } }, entityState.States);
        }

        [Fact]
        public void EverySweeperPassesItsChangesOnButLonPartitionGroupsAreLeftOut()
        {
            // Exactly two records, one per agent, must hold a state with this ID, and they must be
            // there as soon as ChangeCondition returns.
            bool Reached(Guid id) => fixture.Records<EntityState[]>("SetState", batch => batch.Any(state => state.Id == id)).Count == 2;
            Guid Change(SweeperType type, Guid id)
            {
                ApplicationManager.Instance.GetManagmentSweeper(type).ChangeCondition(id, ManagmentItemCondition.Fault, ManagmentItemEvent.None);
                return id;
            }

            Assert.True(Reached(Change(SweeperType.PartitionGroup, fixture.GlobalGroup.Guid)));
            // The group under the segment is not passed on, while the global group is. Fresh GUIDs
            // show that the other sweepers pass on changes for IDs absent from the tree.
            Assert.False(Reached(Change(SweeperType.PartitionGroup, fixture.LonGroup.Guid)));
            Assert.True(Reached(Change(SweeperType.RelayGroup, Guid.NewGuid())));
            Assert.True(Reached(Change(SweeperType.Extinguisher, Guid.NewGuid())));
            Assert.True(Reached(Change(SweeperType.AccessArea, Guid.NewGuid())));
            Assert.True(Reached(Change(SweeperType.Device, Guid.NewGuid())));

            // A batch of device data reaches the agents as one batch of states.
            var first = new BaseManagment(Guid.NewGuid(), ManagmentItemCondition.Armed, ManagmentItemEvent.Armed);
            var second = new BaseManagment(Guid.NewGuid(), ManagmentItemCondition.Norm, ManagmentItemEvent.None);
            // Both items of one ChangeData call go to each agent as a single batch, in the given
            // order, with each condition's name as FinalState.
            ApplicationManager.Instance.GetManagmentSweeper(SweeperType.Device).ChangeData(new[] { first, second });
            var batches = fixture.Records<EntityState[]>("SetState", batch => batch.Any(state => state.Id == first.NodeId));
            Assert.Equal(2, batches.Count);
            Assert.Equal(new[] { first.NodeId, second.NodeId }, batches[0].Item2.Select(state => state.Id));
            Assert.Equal(new[] { "Armed", "Norm" }, batches[0].Item2.Select(state => state.FinalState));
        }

        [Fact]
        public void SegmentEventsReachEveryAgentInOneBatch()
        {
            // A fixed UTC time gives an exact EventTime to compare.
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            ApplicationManager.Instance.GetHardwareEventManager().ReportEvents(new[]
            {
                new SegmentEvent(fixture.Segment.Guid, 12, time, 5, new byte[] { 1 }) { DevType = 22, DevSubType = 1 },
                new SegmentEvent(fixture.Segment.Guid, 12, time, 6, new byte[] { 2 })
            });

            var batches = fixture.WaitForBoth<EntityEvent[]>("SendEvents", batch => batch.Any(e => e.EventType == 12));
            Assert.Equal(new[] { "A", "B" }, batches.Select(r => r.Item1).OrderBy(a => a));
            var events = batches[0].Item2;
            Assert.Equal(new[] { 5, 6 }, events.Select(e => e.DeviceID));
            Assert.All(events, e => Assert.Equal(AgentManagerFixture.Uid, e.ControllerUid));
            // EventTime is the event's UTC time in whole seconds since the Unix epoch.
            Assert.Equal(1714979289, events[0].EventTime);
            Assert.Equal(22, events[0].DevType);
            // The second constructor argument set is the device ID; no user was given, so User is
            // -1. Only the first event set DevType.
            Assert.Equal(-1, events[0].User);
        }

        [Fact]
        public void OtherEventsAndEventsThatFailToConvertAreLeftOut()
        {
            // A descriptor that is not a SegmentEvent and a SegmentEvent for an unknown segment
            // are dropped. The third event still goes out, alone in its batch.
            ApplicationManager.Instance.GetHardwareEventManager().ReportEvents(new[]
            {
                new CustomEventDescriptor(fixture.Segment.Guid, 13, DateTime.Now, 8, new byte[0]),
                new SegmentEvent(Guid.NewGuid(), 14, DateTime.Now, 9, new byte[0]),
                new SegmentEvent(fixture.Segment.Guid, 15, DateTime.Now, 10, new byte[0])
            });

            var batches = fixture.WaitForBoth<EntityEvent[]>("SendEvents", batch => batch.Any(e => e.EventType == 15));
            Assert.Equal(2, batches.Count);
            Assert.Equal(new[] { 10 }, batches[0].Item2.Select(e => e.DeviceID));
            // Read after the wait, by which time the valid event has arrived, so a dropped event
            // would already be in the list.
            Assert.Empty(fixture.Records<EntityEvent[]>("SendEvents", batch => batch.Any(e => e.EventType == 13 || e.EventType == 14)));
        }

        [Fact]
        public void SegmentStartAndStopTellEveryAgentTheControllerUid()
        {
            var sweeper = ApplicationManager.Instance.GetManagmentSweeper(SweeperType.Partition);

            // Starting and stopping the segment through the partition sweeper sends each agent the
            // UID of the segment's controller, before each call returns.
            sweeper.StartSegment(fixture.Segment.Guid);
            sweeper.StopSegment(fixture.Segment.Guid);

            Assert.Equal(new[] { "A", "B" }, fixture.Records<string>("ControllerConnected", uid => uid == AgentManagerFixture.Uid).Select(r => r.Item1).OrderBy(a => a));
            Assert.Equal(new[] { "A", "B" }, fixture.Records<string>("ControllerDisconnected", uid => uid == AgentManagerFixture.Uid).Select(r => r.Item1).OrderBy(a => a));
        }
    }
}
