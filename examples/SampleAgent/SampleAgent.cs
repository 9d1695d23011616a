/*
 * An agent plug-in that logs every call from the agent manager to the console, each line prefixed
 * with its configured name. Initialize reads the name and a partition number from the settings
 * dictionary, and Reinitialize logs the call and then applies the settings again. On
 * ControllerConnected it builds a command request for that controller carrying the partition
 * number and sends it through the manager it was constructed with. Any replies come back through
 * SendCommandReplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core;
using Agent.Core.Data;
using Newtonsoft.Json;
using JsonConverter = Agent.Core.Converters.JsonConverter;

namespace SampleAgent
{
    /// <summary>
    /// Prints what the program sends it. When a controller connects, it asks to arm the partition
    /// numbered in its "ArmPartition" setting on that controller.
    /// </summary>
    public class SampleAgent : IAgent, IDisposable
    {
        private readonly IAgentManager agentManager;
        /// <summary>
        /// These defaults apply until Initialize supplies a Name or ArmPartition key.
        /// </summary>
        private string name = "sample";
        private int armPartition = 1;
        /// <summary>
        /// Incremented before each request is built, so the first request gets id 1 and each later
        /// one a new id.
        /// </summary>
        private int requestId;

        public SampleAgent(IAgentManager agentManager)
        {
            this.agentManager = agentManager;
        }

        public void Initialize(IDictionary<string, object> dict)
        {
            // The casts require Name to hold a string and ArmPartition a boxed int; any other
            // value throws InvalidCastException. A missing key keeps the current value, so a
            // Reinitialize with fewer keys leaves the earlier settings in place.
            if (dict.TryGetValue("Name", out var value)) name = (string)value;
            if (dict.TryGetValue("ArmPartition", out value)) armPartition = (int)value;
            Print("initialized: " + string.Join(", ", dict.Select(pair => pair.Key + "=" + pair.Value)));
        }

        public void Reinitialize(IDictionary<string, object> dict)
        {
            Print("reinitialized");
            Initialize(dict);
        }

        public void BuildConfigurationTree(ICollection<Entity> array) => Print("configuration tree of " + array.Count + " entities");

        public void UpdateConfigurationTree(ICollection<Entity> array) => Print("configuration update of " + array.Count + " entities");

        public void UpdateGeoData(ICollection<GeoData> data) => Print("geo data of " + data.Count + " objects");

        public void SetState(IEnumerable<EntityState> states)
        {
            foreach (var state in states)
            {
                Print("state of " + state.Id + ": " + JsonConvert.SerializeObject(state));
            }
        }

        public void SendEvents(IEnumerable<EntityEvent> events)
        {
            foreach (var entityEvent in events)
            {
                Print("event from " + entityEvent.ControllerUid + ", device " + entityEvent.DeviceID + ": " + JsonConverter.EntityEventConvert(entityEvent));
            }
        }

        public void SendCommandReplies(IEnumerable<CommandReply> commandReplies)
        {
            foreach (var reply in commandReplies)
            {
                Print("reply from " + reply.ControllerUid + ": " + JsonConvert.SerializeObject(reply));
            }
        }

        public void ControllerConnected(ControllerEntity controllerEntity)
        {
            Print("controller connected: " + controllerEntity.UID);
            // Numbers carries the single partition number from the settings; Command and ObjType
            // are fixed at 0.
            var request = new CommandRequest { RequestId = ++requestId, Command = 0, ObjType = 0, Numbers = new[] { armPartition }, ControllerUid = controllerEntity.UID };
            Print("command to " + controllerEntity.UID + ": " + JsonConvert.SerializeObject(request));
            agentManager.SendCommandRequest(request);
        }

        public void ControllerDisconnected(ControllerEntity controllerEntity) => Print("controller disconnected: " + controllerEntity.UID);

        public void Payload<T>(Guid integralGuid, T @object) => Print("payload for " + integralGuid + ": " + JsonConvert.SerializeObject(@object));

        public void Dispose() => Print("disposed");

        /// <summary>
        /// Every log line passes through here, so each one shows the current name, which is the
        /// default "sample" before Initialize sets it.
        /// </summary>
        private void Print(string text) => Console.WriteLine("[agent " + name + "] " + text);
    }
}
