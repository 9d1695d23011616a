/*
 * Serializes sensor and power readings under label-style JSON names, leaving out every reading
 * equal to zero.
 */
using Newtonsoft.Json;

namespace Agent.Core.HardwarePayload {
    [JsonObject(MemberSerialization.OptIn)]
    public class Aurora {

        /// <summary>
        /// Because of DefaultValueHandling.Ignore, a real reading of 0 looks the same as an absent
        /// one and is not written; this holds for every property here.
        /// </summary>
        [JsonProperty("Температура", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double Temperature { get; set; }

        [JsonProperty("Задымленность", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Smokiness { get; set; }

        [JsonProperty("Запыленность", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Dust { get; set; }

        [JsonProperty("Напряжение ОП", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double MainVoltage { get; set; }

        [JsonProperty("Напряжение РП", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double BackupVoltage { get; set; }

        /// <summary>
        /// This key and the next are English, while the other readings use Russian labels.
        /// </summary>
        [JsonProperty("Primary Battery", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double MainVoltageTest { get; set; }

        [JsonProperty("Secondary Battery", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double BackupVoltageTest { get; set; }
    }
}
