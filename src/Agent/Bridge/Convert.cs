using System;
using Agent.Core.Data;
using Core;
using Core.Events;
using Core.Managment;
using Engine;

namespace Agent.Bridge
{
    /// <summary>
    /// Turns the program's states and hardware events into what agents receive.
    /// </summary>
    public static class Convert
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The item's new condition, and its new event unless None, as states; the condition is
        /// the final state.
        /// </summary>
        public static EntityState ToEntityState(ChangeManagmentConditionEventArgs args)
        {
            var state = new EntityState { Id = args.Guid, FinalState = args.NewCondition.ToString() };
            state.States[args.NewCondition.ToString()] = true;
            if (args.NewManagmentItemEvent != ManagmentItemEvent.None)
            {
                state.States[args.NewManagmentItemEvent.ToString()] = true;
            }
            return state;
        }

        /// <summary>
        /// Type, time (Unix seconds), device and the UID of the segment's controller; no user.
        /// Throws when the segment has no controller known by a UID.
        /// </summary>
        public static EntityEvent ToEntityEvent(CustomEventDescriptor hwEvent)
        {
            var controller = ApplicationManager.Instance.GetDataController().GetSegmentControllerNode(null, hwEvent.GetSegment());
            var device = controller?.Info as IUniqueDevice;
            if (device == null)
            {
                throw new InvalidOperationException("No controller for segment " + hwEvent.GetSegment());
            }
            return new EntityEvent
            {
                EventType = hwEvent.GetEventType(),
                EventTime = (int)(hwEvent.GetEventDateTime().ToUniversalTime() - Epoch).TotalSeconds,
                DevType = hwEvent.DevType,
                DevSubType = hwEvent.DevSubType,
                User = -1,
                ControllerUid = device.GetUID(),
                DeviceID = hwEvent.GetID()
            };
        }
    }
}
