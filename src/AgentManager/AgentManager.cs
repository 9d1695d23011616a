using Agent.Core;
using Agent.Core.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;

namespace AgentManager
{
    /// <summary>
    /// Загружает агенты и управляет их жизненным циклом
    /// </summary>
    public class AgentManager : Core.IIntegralAgentManager, IAgentManager, IDisposable
    {
        /// <summary>
        /// Filled by ComposeParts in the constructor. Each factory is created only when its Value
        /// is read, so a plugin's factory is not built until TryGet matches its guid.
        /// </summary>
        [ImportMany(AllowRecomposition = true)]
        private IEnumerable<Lazy<IAgentFactory, IAgentMetadata>> factories;

        private readonly CompositionContainer container;

        private IDictionary<Guid, IAgent> LoadedAgents { get; set; }

        public AgentManager(string agentDirectory = null)
        {
            // Set here as well so that GetAllAgents and Dispose work before InitializeAgentsByInfo
            // has run.
            LoadedAgents = new Dictionary<Guid, IAgent>();
            var catalog = new AggregateCatalog();

            // This assembly is always in the catalog, so factories exported from it are found even
            // when no plugin folder is given.
            catalog.Catalogs.Add(new AssemblyCatalog(typeof(AgentManager).Assembly));
            
            if (agentDirectory != null)
            {
                catalog.Catalogs.Add(new SafeDirectoryCatalog(agentDirectory));
            }

            container = new CompositionContainer(catalog);
            
            try
            {
                // On a composition error the message is printed and the exception is rethrown, so
                // the constructor fails and no manager is returned.
                container.ComposeParts(this);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Возвращаем все загруженные агенты
        /// </summary>
        /// <returns></returns>
        public ICollection<IAgent> GetAllAgents()
        {
            // This is a view of the current dictionary. It follows later adds, but not the new
            // dictionary that InitializeAgentsByInfo assigns.
            return LoadedAgents.Values;
        }

        /// <inheritdoc />
        public void SendCommandRequest(CommandRequest commandRequest)
        {
            AgentsSweeperManager.Instance.ExecuteCommand(commandRequest, this);
        }

        /// <inheritdoc />
        public void SendCommandReply(IEnumerable<CommandReply> commandReplies)
        {
            var agents = LoadedAgents.Values.ToArray();
            // The replies are enumerated once, and every agent receives the same array.
            var commandRepliesArray = commandReplies.ToArray();
            foreach (var agent in agents)
            {
                if (agent != null) agent.SendCommandReplies(commandRepliesArray);
            }
        }

        public void InitializeAgentsByInfo(IEnumerable<Core.BaseExternalAgentInfo> agentInfos)
        {
            LoadedAgents = new Dictionary<Guid, IAgent>();
            
            // Infos whose plugin guid matches no exported factory are skipped without notice.
            foreach (var group in agentInfos.GroupBy(info => info.PluginGuid))
            {
                if (!factories.TryGet(group.Key, out var factory)) continue;

                foreach (var info in group)
                {
                    // Agents are keyed by plugin guid, so a second info with the same guid is
                    // skipped before an agent is created for it.
                    if (LoadedAgents.ContainsKey(info.PluginGuid)) continue;
                    var agent = factory.CreateAgent(this);

                    agent.Initialize(info.GetProperties());
                    LoadedAgents.Add(info.PluginGuid, agent);
                }
            }
        }

        public void ReinitializeAgentByInfo(Core.BaseExternalAgentInfo agentInfo)
        {
            // Infos for plugins that were never loaded are ignored.
            if (!LoadedAgents.ContainsKey(agentInfo.PluginGuid)) return;
            LoadedAgents[agentInfo.PluginGuid].Reinitialize(agentInfo.GetProperties());
        }

        public void Dispose()
        {
            // Agents come from factories, not from the container, so they are disposed separately
            // in the loop below.
            container?.Dispose();

            Exception failure = null;
            foreach (var agent in LoadedAgents.Values)
            {
                try
                {
                    if (agent is IDisposable disposableAgent) disposableAgent.Dispose();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    // The first failure is rethrown once every agent has been disposed.
                    failure = failure ?? e;
                }
            }
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Plugin catalog that skips files it cannot load, so a single bad dll does not break
        /// composition of the others.
        /// </summary>
        private class SafeDirectoryCatalog : ComposablePartCatalog
        {
            private readonly AggregateCatalog catalog;

            /// <summary>
            /// Maintains an <see cref="AggregateCatalog"/>, which contains a list of <see cref="AssemblyCatalog"/>
            /// catalogs, one for each dll. The difference between this catalog and a regular <see cref="DirectoryCatalog"/>
            /// is that assemblies which cannot be loaded are skipped.
            /// </summary>
            /// <param name="directory">Full path to directory containing the plugin(s).</param>
            public SafeDirectoryCatalog(string directory)
            {
                catalog = new AggregateCatalog();

                // Only the top level of the folder is scanned. Plugins in subfolders are not
                // found.
                var files = Directory.EnumerateFiles(directory, "*.dll", SearchOption.TopDirectoryOnly);

                foreach (var file in files)
                {
                    try
                    {
                        var assemCatalog = new AssemblyCatalog(file);

                        // Reading Parts loads the assembly's types. A ReflectionTypeLoadException
                        // is therefore raised here, inside the try, and not later during
                        // composition.
                        if (assemCatalog.Parts.Any())
                        {
                            // Add this catalog to the AggregateCatalog if it discovered any parts.
                            catalog.Catalogs.Add(assemCatalog);
                        }
                    }
                    catch (ReflectionTypeLoadException)
                    {
                        // Skip this assembly.
                    }
                    catch (BadImageFormatException)
                    {
                        // Skip this assembly.
                    }
                }
            }

            public override IQueryable<ComposablePartDefinition> Parts => catalog.Parts;
        }
    }
}
