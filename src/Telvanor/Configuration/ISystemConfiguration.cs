using System;

namespace Telvanor.Configuration
{
    /// <summary>
    /// The program's system settings.
    /// </summary>
    public interface ISystemConfiguration
    {
        /// <summary>
        /// The address of the cloud relay server, or null when none is set.
        /// </summary>
        Uri TelvanorDevCloudAddress { get; }
    }
}
