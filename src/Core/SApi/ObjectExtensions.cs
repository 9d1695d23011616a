using System;
using System.Collections.Generic;

namespace Core.SApi
{
    /// <summary>
    /// Null-safe projection and iteration helpers.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// evaluator(o), or failureValue when o is null.
        /// </summary>
        public static TResult Return<TInput, TResult>(this TInput o, Func<TInput, TResult> evaluator, TResult failureValue)
            where TInput : class
        {
            return o == null ? failureValue : evaluator(o);
        }

        /// <summary>
        /// Runs the action once for each element.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
