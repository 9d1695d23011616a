using System;
using System.Collections.Generic;

namespace FwUtils
{
    /// <summary>
    /// The source of firmware updates: its description of the newest package and the package
    /// itself. The program hands in its own (FirmwareCreator.CheckUpdate, DownloadUpdate).
    /// </summary>
    public interface IDownloader
    {
        /// <summary>
        /// Loads the source's description; false (with DownloadError) when it cannot be had.
        /// </summary>
        bool GetInfo();

        string DownloadError { get; }

        /// <summary>
        /// The date of the source's package.
        /// </summary>
        DateTime Date { get; }

        /// <summary>
        /// The source's products keyed by FirmwareCreator.GetKeyFor(name, desc).
        /// </summary>
        IDictionary<string, SubProductsDescription> SubProducts { get; }

        /// <summary>
        /// Fetches the package; false (with DownloadError) on failure.
        /// </summary>
        bool DownloadFile();
    }
}
