using System;
using System.Collections.Generic;
using Agent.Core;

namespace AgentManager
{
    internal static class AgentManagerExtensions
    {
        /// <summary>
        /// The first factory whose metadata guid matches wins. When the method returns false,
        /// factory is null.
        /// </summary>
        public static bool TryGet(this IEnumerable<Lazy<IAgentFactory, IAgentMetadata>> factories, Guid guid, out IAgentFactory factory)
        {
            factory = null;
            foreach (var agentFactory in factories)
            {
                // Metadata guids that cannot be parsed never match.
                if (!Guid.TryParse(agentFactory.Metadata.PluginGuid, out var currentGuid) || currentGuid != guid) 
                    continue;

                factory = agentFactory.Value;
                return true;
            }

            return false;
        }
    }
}
