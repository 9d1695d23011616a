using System.ComponentModel;
using Newtonsoft.Json;

namespace Agent.Core.Data {
    /// <summary>
    /// Only JsonProperty members are serialized; controller UID, partition and device number stay
    /// local to the agent.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class EntityEvent {

        /// <summary>
        /// Тип события
        /// </summary>
        [JsonProperty("etype")]
        public int EventType { get; set; }
        /// <summary>
        /// Флаг события
        /// </summary>
        [JsonProperty("eflag")]
        public int EventFlag { get; set; }
        /// <summary>
        /// Время возникновения события
        /// </summary>
        [JsonProperty("tm")]
        public int EventTime { get; set; }
        /// <summary>
        /// Тип объекта, к которому относится событие
        /// </summary>
        [JsonProperty("dtype")]
        public int DevType { get; set; }
        /// <summary>
        /// Подтип объекта, к которому относится событие
        /// </summary>
        [JsonProperty("dsubtype")]
        public int DevSubType { get; set; }
        /// <summary>
        /// Пользователь, связанный с событием
        /// </summary>
        [JsonProperty("user", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(-1)]
        public int User { get; set; } = -1;

        /// <summary>
        /// UID контроллера - источника события
        /// </summary>
        [JsonIgnore]
        public string ControllerUid { get; set; }
        /// <summary>
        /// Номер раздела - источника события.
        /// </summary>
        [JsonIgnore]
        public int PartitionNumber { get; set; }
        /// <summary>
        /// Номер устройства, сгенерившего событие
        /// </summary>
        [JsonIgnore]
        public int DeviceID { get; set; }

        /// <summary>
        /// A parameterless constructor is kept for deserialization and object initializers.
        /// </summary>
        public EntityEvent() { }
    }
}
