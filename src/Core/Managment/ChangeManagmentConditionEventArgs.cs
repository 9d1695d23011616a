/*
 * Carries a managed item's node Guid with both its previous and new condition and its previous and
 * new last event, so a handler can compare the two states from one argument.
 */
using System;

namespace Core.Managment
{
    /// <summary>
    /// A managed item's condition or event changed.
    /// </summary>
    public class ChangeManagmentConditionEventArgs : EventArgs
    {
        /// <summary>
        /// All five values are set once here, and every property is get-only, so the arguments
        /// cannot change after being raised.
        /// </summary>
        public ChangeManagmentConditionEventArgs(Guid guid, ManagmentItemCondition previousCondition, ManagmentItemCondition newCondition,
            ManagmentItemEvent previousManagmentItemEvent, ManagmentItemEvent newManagmentItemEvent)
        {
            Guid = guid;
            PreviousCondition = previousCondition;
            NewCondition = newCondition;
            PreviousManagmentItemEvent = previousManagmentItemEvent;
            NewManagmentItemEvent = newManagmentItemEvent;
        }

        /// <summary>
        /// The item's node.
        /// </summary>
        public Guid Guid { get; }

        public ManagmentItemCondition PreviousCondition { get; }

        public ManagmentItemCondition NewCondition { get; }

        public ManagmentItemEvent PreviousManagmentItemEvent { get; }

        public ManagmentItemEvent NewManagmentItemEvent { get; }
    }
}
