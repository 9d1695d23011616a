/*
 * Factory contract: given an agent manager, returns a new agent.
 */
namespace Agent.Core {

    public interface IAgentFactory {

        IAgent CreateAgent(IAgentManager agentManager);
    }
}
