using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Core.SApi.Collections
{
    /// <summary>
    /// A concurrent dictionary whose entries stop being visible TimeToLive milliseconds after
    /// they were added or last updated.
    /// </summary>
    public class TimedConcurrentDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, KeyValuePair<DateTime, TValue>> items =
            new ConcurrentDictionary<TKey, KeyValuePair<DateTime, TValue>>();

        /// <summary>
        /// Entry life in milliseconds.
        /// </summary>
        public int TimeToLive { get; set; }

        /// <summary>
        /// An expired entry counts as absent: addValueFactory makes its new value.
        /// </summary>
        public TValue AddOrUpdate(TKey key, Func<TKey, TValue> addValueFactory, Func<TKey, TValue, TValue> updateValueFactory)
        {
            return items.AddOrUpdate(
                key,
                k => Stamp(addValueFactory(k)),
                (k, old) => Stamp(IsExpired(old) ? addValueFactory(k) : updateValueFactory(k, old.Value))).Value;
        }

        public bool ContainsKey(TKey key)
        {
            KeyValuePair<DateTime, TValue> entry;
            if (!items.TryGetValue(key, out entry))
            {
                return false;
            }
            if (IsExpired(entry))
            {
                ((ICollection<KeyValuePair<TKey, KeyValuePair<DateTime, TValue>>>)items).Remove(
                    new KeyValuePair<TKey, KeyValuePair<DateTime, TValue>>(key, entry));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the entry; true only when it was there and had not expired.
        /// </summary>
        public bool TryRemove(TKey key, out TValue value)
        {
            KeyValuePair<DateTime, TValue> entry;
            if (items.TryRemove(key, out entry) && !IsExpired(entry))
            {
                value = entry.Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        private static KeyValuePair<DateTime, TValue> Stamp(TValue value)
        {
            return new KeyValuePair<DateTime, TValue>(DateTime.UtcNow, value);
        }

        private bool IsExpired(KeyValuePair<DateTime, TValue> entry)
        {
            return (DateTime.UtcNow - entry.Key).TotalMilliseconds >= TimeToLive;
        }
    }
}
