using System;
using Core.Utils;

namespace Core.Events
{
    /// <summary>
    /// A hardware event as the program receives it: where it came from, its code, time, raw bytes
    /// and the device that raised it.
    /// </summary>
    public class CustomEventDescriptor
    {
        private readonly Guid segment;
        private readonly int eventType;
        private readonly DateTime eventDateTime;
        private readonly int id;
        private readonly byte[] data;

        public CustomEventDescriptor(Guid segment, int eventType, DateTime eventDateTime, int id, byte[] data)
        {
            this.segment = segment;
            this.eventType = eventType;
            this.eventDateTime = eventDateTime;
            this.id = id;
            this.data = data;
        }

        /// <summary>
        /// The device type of the event's source.
        /// </summary>
        public int DevType { get; set; }

        public int DevSubType { get; set; }

        /// <summary>
        /// The segment the event came from.
        /// </summary>
        public Guid GetSegment()
        {
            return segment;
        }

        public int GetEventType()
        {
            return eventType;
        }

        public DateTime GetEventDateTime()
        {
            return eventDateTime;
        }

        public string GetHex()
        {
            return Arrays.ArrayToString(data);
        }

        /// <summary>
        /// The ID of the device that raised the event.
        /// </summary>
        public int GetID()
        {
            return id;
        }
    }
}
