using System.Security.Cryptography;

namespace BaseAdapter.Crypto
{
    /// <summary>
    /// Keys derived from a device's host key.
    /// </summary>
    public static class KeyGenerator
    {
        /// <summary>
        /// The 32-byte S2 key of a host key: its SHA-256 digest, so equal keys give equal S2 keys.
        /// </summary>
        public static byte[] CreateS2Key(byte[] key)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(key);
            }
        }
    }
}
