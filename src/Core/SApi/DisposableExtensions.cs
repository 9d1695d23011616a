using System;

namespace Core.SApi
{
    /// <summary>
    /// Null-safe disposal.
    /// </summary>
    public static class DisposableExtensions
    {
        /// <summary>
        /// Disposes the object unless it is null.
        /// </summary>
        public static void SafeDispose(this IDisposable obj)
        {
            obj?.Dispose();
        }

        /// <summary>
        /// Disposes the object unless it is null, and swallows what its Dispose throws.
        /// </summary>
        public static void SafeSafeDispose(this IDisposable obj)
        {
            try
            {
                obj?.Dispose();
            }
            catch (Exception)
            {
                // Disposal is best effort here.
            }
        }
    }
}
