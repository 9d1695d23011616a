using System.Collections.Generic;

namespace Core.SApi.Extensions
{
    /// <summary>
    /// Разбор пары ключ-значение в кортеж: (var key, var value) = pair.
    /// </summary>
    public static class KeyValuePairExtensions
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
