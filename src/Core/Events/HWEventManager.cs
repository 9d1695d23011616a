using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Events
{
    /// <summary>
    /// The program's hardware event manager: the program reports each batch of events it receives
    /// and the subscribers get it through GotEvent.
    /// </summary>
    public class HWEventManager : IBaseHWEventManager
    {
        public event Action<IEnumerable<CustomEventDescriptor>> GotEvent;

        public void ReportEvents(IEnumerable<CustomEventDescriptor> events)
        {
            GotEvent?.Invoke(events.ToArray());
        }
    }
}
