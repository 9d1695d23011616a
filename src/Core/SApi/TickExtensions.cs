using System;

namespace Core.SApi
{
    /// <summary>
    /// Intervals measured with Environment.TickCount.
    /// </summary>
    public static class TickExtensions
    {
        /// <summary>
        /// The milliseconds of intervalMs still left since the Environment.TickCount value startTicks;
        /// zero or less once the interval has expired. The unchecked difference keeps it right across
        /// the TickCount wrap-around.
        /// </summary>
        public static int GetRemainderInterval(this int startTicks, int intervalMs)
        {
            var elapsed = unchecked(Environment.TickCount - startTicks);
            return intervalMs - elapsed;
        }
    }
}
