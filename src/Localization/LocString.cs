namespace Localization
{
    /// <summary>
    /// Локализованные строки по ключу.
    /// </summary>
    public static class LocString
    {
        /// <summary>
        /// Text for a key such as "@+AdapterID1". No string resources ship with these libraries,
        /// so a key stays the key.
        /// </summary>
        public static string KeyToString(string key)
        {
            return key;
        }
    }
}
