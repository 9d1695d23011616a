using System;

namespace Agent.Core.Data {

    /// <summary>
    /// A plain data holder with no JSON attributes; Newtonsoft would serialize all public
    /// properties by their own names.
    /// </summary>
    public class GeoData {

        /// <summary>
        /// Глобально-уникальный идентификатор источника данных координат.
        /// </summary>
        public Guid SourceId { get; set; }

        /// <summary>
        /// Широта
        /// </summary>
        public double Latitude { get; set; }

        /// <summary>
        /// Долгота
        /// </summary>
        public double Longitude { get; set; }

        /// <summary>
        /// Высота
        /// </summary>
        public double Altitude { get; set; }

        /// <summary>
        /// Точность
        /// </summary>
        public double Precision { get; set; }

        /// <summary>
        /// Метка времени
        /// </summary>
        public DateTime? TimePoint { get; set; }
    }
}
