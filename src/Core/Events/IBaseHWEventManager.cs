using System;
using System.Collections.Generic;

namespace Core.Events
{
    /// <summary>
    /// Hands the program's hardware events on to its subscribers.
    /// </summary>
    public interface IBaseHWEventManager
    {
        /// <summary>
        /// Raised with each batch of new hardware events.
        /// </summary>
        event Action<IEnumerable<CustomEventDescriptor>> GotEvent;
    }
}
