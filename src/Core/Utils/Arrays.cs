using System.Linq;

namespace Core.Utils
{
    /// <summary>
    /// Byte array helpers: content equality and hash, and a hex dump for logs.
    /// </summary>
    public static class Arrays
    {
        /// <summary>
        /// "01 A2 FF", or "null".
        /// </summary>
        public static string ArrayToString(byte[] data)
        {
            return data == null ? "null" : string.Join(" ", data.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// A hash of the content; equal contents give equal hashes.
        /// </summary>
        public static int GetHashCode(byte[] data)
        {
            if (data == null)
            {
                return 0;
            }
            unchecked
            {
                var hash = 17;
                foreach (var b in data)
                {
                    hash = hash * 31 + b;
                }
                return hash;
            }
        }

        /// <summary>
        /// True when both are null, or both hold the same bytes.
        /// </summary>
        public static bool Equal(byte[] first, byte[] second)
        {
            if (first == null || second == null)
            {
                return first == second;
            }
            return first.SequenceEqual(second);
        }
    }
}
