/*
 * Describes one object's state as named boolean flags plus an optional preferred final state,
 * serialized to JSON without the object's Id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Agent.Core.Data {
    /// <summary>
    /// Opt-in serialization writes only States and FinalState, and either is omitted when null; an
    /// empty States dictionary is still written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class EntityState {

        /// <summary>
        /// Id объекта.
        /// </summary>
        [JsonIgnore]
        public Guid Id { get; set; }

        /// <summary>
        /// Состояние объекта.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IDictionary<string, bool> States {
            // Starts as an empty dictionary, so callers can add flags without creating one first.
            get { return states; }
            set { states = value; }
        }

        /// <summary>
        /// Обозначает "предпочтительную" вьюху.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FinalState { get; set; }

        /// <summary>
        /// Состояние объекта
        /// </summary>
        [JsonIgnore]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IDictionary<string, bool> states = new Dictionary<string, bool>();
    }
}
