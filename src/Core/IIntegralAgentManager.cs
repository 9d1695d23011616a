using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// What an agent manager offers the program: loading agents from their infos and reaching them.
    /// </summary>
    public interface IIntegralAgentManager
    {
        ICollection<Agent.Core.IAgent> GetAllAgents();

        /// <summary>
        /// Creates and initializes one agent for each loaded plug-in that an info names, from its first info.
        /// </summary>
        void InitializeAgentsByInfo(IEnumerable<BaseExternalAgentInfo> agentInfos);

        /// <summary>
        /// Passes new settings to the agent of an info's plug-in.
        /// </summary>
        void ReinitializeAgentByInfo(BaseExternalAgentInfo agentInfo);
    }
}
