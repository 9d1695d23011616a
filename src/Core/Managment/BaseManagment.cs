using System;

namespace Core.Managment
{
    /// <summary>
    /// The current state of one managed item.
    /// </summary>
    public class BaseManagment
    {
        public BaseManagment(Guid nodeId, ManagmentItemCondition managmentItemCondition, ManagmentItemEvent managmentItemEvent)
        {
            NodeId = nodeId;
            ManagmentItemCondition = managmentItemCondition;
            ManagmentItemEvent = managmentItemEvent;
        }

        /// <summary>
        /// The Guid of the item's configuration node.
        /// </summary>
        public Guid NodeId { get; }

        public ManagmentItemCondition ManagmentItemCondition { get; }

        public ManagmentItemEvent ManagmentItemEvent { get; }
    }
}
