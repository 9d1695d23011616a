using System;

namespace Core.SApi
{
    /// <summary>
    /// Preconditions and invariants: each throws when its condition does not hold.
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// An invariant: throws InvalidOperationException with the message when the condition is false.
        /// </summary>
        public static void Ensure(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// An invariant: throws InvalidOperationException with the message when the value is null.
        /// </summary>
        public static void EnsureNotNull(object value, string message)
        {
            Ensure(value != null, message);
        }

        /// <summary>
        /// A precondition: throws ArgumentNullException when the value is null.
        /// </summary>
        public static void RequireNotNull(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
        }
    }
}
