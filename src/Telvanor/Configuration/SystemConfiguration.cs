using System;
using System.Configuration;

namespace Telvanor.Configuration
{
    /// <summary>
    /// System settings read from the appSettings of the program's .config file.
    /// </summary>
    public class SystemConfiguration : ISystemConfiguration
    {
        /// <summary>
        /// The appSettings key of the cloud relay address, e.g. "tcp://127.0.0.1:19101".
        /// </summary>
        public const string TelvanorDevCloudAddressKey = "TelvanorDevCloudAddress";

        public Uri TelvanorDevCloudAddress
        {
            get
            {
                var address = ConfigurationManager.AppSettings[TelvanorDevCloudAddressKey];
                return String.IsNullOrWhiteSpace(address) ? null : new Uri(address);
            }
        }
    }
}
