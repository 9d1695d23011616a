using System.ComponentModel.Composition;
using Agent.Core;

namespace SampleAgent
{
    /// <summary>
    /// The plug-in's export: the program finds it by its PluginGuid.
    /// </summary>
    [Export(typeof(IAgentFactory))]
    [ExportMetadata("PluginGuid", "6A1B5C3E-2F4D-4E8A-9B7C-1D2E3F405162")]
    [ExportMetadata("Description", "Sample agent: prints what it receives")]
    public class SampleAgentFactory : IAgentFactory
    {
        public IAgent CreateAgent(IAgentManager agentManager)
        {
            return new SampleAgent(agentManager);
        }
    }
}
