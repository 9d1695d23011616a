using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core;
using Core;
using Core.Events;
using Core.tree;
using Engine.Sweepers;

namespace Engine
{
    /// <summary>
    /// The program's hub: its configuration, the output agents of the registered agent manager,
    /// one sweeper per kind of managed item and the hardware event manager.
    /// </summary>
    public class ApplicationManager
    {
        private static readonly Lazy<ApplicationManager> Lazy = new Lazy<ApplicationManager>(() => new ApplicationManager());

        private readonly DataController dataController = new DataController();
        private readonly Dictionary<SweeperType, ManagmentSweeper> sweepers =
            Enum.GetValues(typeof(SweeperType)).Cast<SweeperType>().ToDictionary(type => type, type => new ManagmentSweeper());
        private readonly HWEventManager hardwareEventManager = new HWEventManager();
        private volatile IIntegralAgentManager agentManager;

        public static ApplicationManager Instance => Lazy.Value;

        public DataController GetDataController()
        {
            return dataController;
        }

        /// <summary>
        /// The registered manager takes the place of the one before.
        /// </summary>
        public void RegisterAgentManager(IIntegralAgentManager manager)
        {
            agentManager = manager;
        }

        /// <summary>
        /// The agents of the registered manager, as they are now; empty before one is registered.
        /// </summary>
        public IEnumerable<IOutputAgent> GetOutputAgents()
        {
            var manager = agentManager;
            return manager == null ? new IOutputAgent[0] : manager.GetAllAgents().Cast<IOutputAgent>().ToArray();
        }

        public ManagmentSweeper GetManagmentSweeper(SweeperType type)
        {
            return sweepers[type];
        }

        public HWEventManager GetHardwareEventManager()
        {
            return hardwareEventManager;
        }
    }
}
