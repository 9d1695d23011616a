using System;
using System.Collections.Generic;
using Core.Managment;

namespace Engine.Sweepers
{
    /// <summary>
    /// Keeps the current state of one kind of managed item. The program reports what the
    /// controllers tell it; the sweeper raises a change of an item's condition or event, a
    /// segment's start or stop, and each batch of device data.
    /// </summary>
    public class ManagmentSweeper
    {
        private readonly Dictionary<Guid, BaseManagment> items = new Dictionary<Guid, BaseManagment>();

        public event Action<ChangeManagmentConditionEventArgs> ChangeManagmentItemCondition;

        /// <summary>
        /// A segment started working; the handler gets the segment's Guid.
        /// </summary>
        public event Action<Guid> Start;

        public event Action<Guid> Stop;

        public event Action<ICollection<BaseManagment>> DataChangeLite;

        /// <summary>
        /// The item's new condition and event; raises ChangeManagmentItemCondition when either
        /// differs from what the sweeper held (Unknown and None for an item it did not hold).
        /// </summary>
        public void ChangeCondition(Guid nodeId, ManagmentItemCondition condition, ManagmentItemEvent managmentItemEvent)
        {
            BaseManagment previous;
            lock (items)
            {
                if (!items.TryGetValue(nodeId, out previous))
                {
                    previous = new BaseManagment(nodeId, ManagmentItemCondition.Unknown, ManagmentItemEvent.None);
                }
                if (previous.ManagmentItemCondition == condition && previous.ManagmentItemEvent == managmentItemEvent)
                {
                    return;
                }
                items[nodeId] = new BaseManagment(nodeId, condition, managmentItemEvent);
            }
            ChangeManagmentItemCondition?.Invoke(new ChangeManagmentConditionEventArgs(nodeId,
                previous.ManagmentItemCondition, condition, previous.ManagmentItemEvent, managmentItemEvent));
        }

        /// <summary>
        /// A batch of the items' current data; the sweeper takes it and raises DataChangeLite.
        /// </summary>
        public void ChangeData(ICollection<BaseManagment> batch)
        {
            lock (items)
            {
                foreach (var item in batch)
                {
                    items[item.NodeId] = item;
                }
            }
            DataChangeLite?.Invoke(batch);
        }

        public void StartSegment(Guid segmentGuid)
        {
            Start?.Invoke(segmentGuid);
        }

        public void StopSegment(Guid segmentGuid)
        {
            Stop?.Invoke(segmentGuid);
        }
    }
}
