using System;

namespace Core.Common
{
    /// <summary>
    /// Каталог приложения.
    /// </summary>
    public static class BaseDirectory
    {
        /// <summary>
        /// The application's base directory, where its binaries and data files lie.
        /// </summary>
        public static string GetPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
