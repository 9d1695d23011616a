using System;

namespace Core.Events
{
    /// <summary>
    /// An event raised by an object of a segment; these are the events agents get.
    /// </summary>
    public class SegmentEvent : CustomEventDescriptor
    {
        public SegmentEvent(Guid segment, int eventType, DateTime eventDateTime, int id, byte[] data)
            : base(segment, eventType, eventDateTime, id, data)
        {
        }
    }
}
