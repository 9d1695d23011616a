namespace Localization
{
    /// <summary>
    /// Ключи локализованных строк (LocString.KeyToString).
    /// </summary>
    public static class KF
    {
        /// <summary>
        /// The title line of the list of firmware updates.
        /// </summary>
        public const string UpDateTitle = "@+UpDateTitle";
    }
}
