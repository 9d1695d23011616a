/*
 * Declares what a hardware event subscriber offers: segment connect and disconnect notices, single
 * and batched events, initial states, and hooks before and after processing. Through
 * ISynchronizeInvoke and SynchronizeObject it also exposes a Windows Forms control to marshal
 * calls onto that control's thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Core.Events
{
    /// <summary>
    /// What a subscriber of the hardware event manager offers: segment notices, events and
    /// initial states.
    /// </summary>
    public interface IHWEventSweeperInterface : ISynchronizeInvoke
    {
        void SegmentConnected(Guid segmentGuid);
        void SegmentDisconnected(Guid segmentGuid);
        void BeforeProcess();
        void AfterProcess();
        void ObsoleteEvents(IEnumerable<CustomEventDescriptor> hwEvents);
        void NewEvent(CustomEventDescriptor @event);
        void NewEvents(IEnumerable<CustomEventDescriptor> events);
        void NewEventsAsync(IEnumerable<CustomEventDescriptor> events);
        /// <summary>
        /// InitialStateEventType has no members, so only its default value can be passed here.
        /// </summary>
        void InitialState(Guid segmentGuid, byte[][] states, InitialStateEventType type);
        void InitialBreakState(Guid segmentGuid, byte[][] states, InitialStateEventType type);
        void InitialStateAsync(Guid segmentGuid, byte[][] states, InitialStateEventType type);
        void InitialBreakStateAsync(Guid segmentGuid, byte[][] states, InitialStateEventType type);
        void BeforeInitStateEvent();
        void AfterInitStateEvent();
        void ClearEvents();
        Control SynchronizeObject();
        void StopListenEvents(Guid segmentGuid);
        /// <summary>
        /// Hands the subscriber the manager whose GotEvent batches it can attach to.
        /// </summary>
        void RegisterInHWEventManager(IBaseHWEventManager eventManager);
    }
}
