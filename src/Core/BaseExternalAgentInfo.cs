using System;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// An external agent as the program configures it: the plug-in that makes it and its settings.
    /// </summary>
    public class BaseExternalAgentInfo
    {
        private readonly IDictionary<string, object> properties;

        public BaseExternalAgentInfo(Guid pluginGuid, IDictionary<string, object> properties)
        {
            PluginGuid = pluginGuid;
            this.properties = properties;
        }

        /// <summary>
        /// Matches the PluginGuid metadata of the plug-in's exported factory.
        /// </summary>
        public Guid PluginGuid { get; }

        /// <summary>
        /// The settings handed to the agent's Initialize and Reinitialize.
        /// </summary>
        public IDictionary<string, object> GetProperties()
        {
            return new Dictionary<string, object>(properties);
        }
    }
}
