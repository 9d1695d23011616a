using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Agent.Bridge;
using Agent.Core;
using Agent.Core.Data;
using Core;
using Core.Common;
using Core.Managment;
using Core.tree;
using Engine;
using Engine.Sweepers;
using log4net;
using ManagmentSweeper = Engine.Sweepers.ManagmentSweeper;
using Convert = Agent.Bridge.Convert;

namespace AgentManager
{
    /// <summary>
    /// Главный класс библиотеки - поставляет обновления
    /// нового состояния объектов агентам
    /// </summary>
    public sealed class AgentsSweeperManager : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ManagmentSweeper partitionSweeper;
        private readonly ManagmentSweeper partitionGroupSweeper;
        private readonly ManagmentSweeper relayGroupSweeper;
        private readonly ManagmentSweeper extinguisherSweeper;
        private readonly ManagmentSweeper accessAreaSweeper;
        private readonly EventsSweeper eventsSweeper;
        private readonly CommandsManager commandsManager;

        /// <summary>
        /// Lazy's default mode runs the private constructor once, even when Instance is first read
        /// from several threads.
        /// </summary>
        private static readonly System.Lazy<AgentsSweeperManager> Lazy = new System.Lazy<AgentsSweeperManager>(() => new AgentsSweeperManager());

        public static AgentsSweeperManager Instance => Lazy.Value;
       
        /// <summary>
        /// Subscribes to every sweeper at creation. Only the device sweeper may be null. A null
        /// sweeper of any other type throws here.
        /// </summary>
        private AgentsSweeperManager()
        {
            partitionSweeper = ApplicationManager.Instance.GetManagmentSweeper(SweeperType.Partition);
            partitionSweeper.ChangeManagmentItemCondition += PartitionSweeperOnChangeManagementItemCondition;
            partitionSweeper.Start += PartitionSweeperOnStart;
            partitionSweeper.Stop += PartitionSweeperOnStop;

            partitionGroupSweeper = ApplicationManager.Instance.GetManagmentSweeper(SweeperType.PartitionGroup);
            partitionGroupSweeper.ChangeManagmentItemCondition += PartitionGroupSweeperOnChangeManagementItemCondition;

            relayGroupSweeper = ApplicationManager.Instance.GetManagmentSweeper(SweeperType.RelayGroup);
            relayGroupSweeper.ChangeManagmentItemCondition += RelayGroupSweeperOnChangeManagementItemCondition;

            extinguisherSweeper = ApplicationManager.Instance.GetManagmentSweeper(SweeperType.Extinguisher);
            extinguisherSweeper.ChangeManagmentItemCondition += ExtinguisherSweeperOnChangeManagementItemCondition;

            accessAreaSweeper = ApplicationManager.Instance.GetManagmentSweeper(SweeperType.AccessArea);
            accessAreaSweeper.ChangeManagmentItemCondition += AccessAreaSweeperOnChangeManagementItemCondition;

            // The device sweeper is optional, so both its subscription and its unsubscription in
            // Dispose are guarded.
            deviceSweeper = ApplicationManager.Instance.GetManagmentSweeper(SweeperType.Device);
            if (deviceSweeper != null)
            {
                deviceSweeper.DataChangeLite += DeviceSweeperOnDataChangeLite;
                deviceSweeper.ChangeManagmentItemCondition += DeviceSweeperOnChangeManagementItemCondition;
            }

            eventsSweeper = new EventsSweeper();

            var eventManager = ApplicationManager.Instance.GetHardwareEventManager();
            // Without a hardware event manager, eventsSweeper is created but not registered.
            if (eventManager != null) eventsSweeper.RegisterInHWEventManager(eventManager);

            commandsManager = new CommandsManager();
        }

        /// <summary>
        /// сегменты начинают работать, восстанавливаем их состояние
        /// </summary>
        /// <param name="segmentGuid"><see cref="Guid"/> сегмента</param>
        private void PartitionSweeperOnStart(Guid segmentGuid) => eventsSweeper.SegmentConnected(segmentGuid);

        /// <summary>
        /// сегменты не работоспособны
        /// </summary>
        /// <param name="segmentGuid"><see cref="Guid"/> сегмента</param>
        private void PartitionSweeperOnStop(Guid segmentGuid) => eventsSweeper.SegmentDisconnected(segmentGuid);

        /// <summary>
        /// изменились состояния сегментов,
        /// каждому агенту в отдельности передаем новое состояние
        /// </summary>
        /// <param name="eventArgs"></param>
        private void PartitionSweeperOnChangeManagementItemCondition(ChangeManagmentConditionEventArgs eventArgs) => OnChangeManagementItemState(eventArgs, partitionSweeper);

        private void PartitionGroupSweeperOnChangeManagementItemCondition(ChangeManagmentConditionEventArgs eventArgs)
        {
            // Partition groups whose node is a LonPartitionGroupTreeNode are not passed to agents.
            if (ApplicationManager.Instance.GetDataController().GetNode(this, eventArgs.Guid) is LonPartitionGroupTreeNode) return;
            OnChangeManagementItemState(eventArgs, partitionGroupSweeper);
        }

        private void RelayGroupSweeperOnChangeManagementItemCondition(ChangeManagmentConditionEventArgs eventArgs) => OnChangeManagementItemState(eventArgs, relayGroupSweeper);

        /// <summary>
        /// Изменились состояния установок пожаротушения
        /// </summary>
        /// <param name="eventArgs"></param>
        private void ExtinguisherSweeperOnChangeManagementItemCondition(ChangeManagmentConditionEventArgs eventArgs) => OnChangeManagementItemState(eventArgs, extinguisherSweeper);
        private void AccessAreaSweeperOnChangeManagementItemCondition(ChangeManagmentConditionEventArgs eventArgs) => OnChangeManagementItemState(eventArgs, accessAreaSweeper);
        
        /// <summary>
        /// Изменились данные устройств
        /// </summary>
        /// <param name="items"></param>
        private static void DeviceSweeperOnDataChangeLite(ICollection<BaseManagment> items)
        {
            // The batch carries only current values. The previous condition is sent as Unknown and
            // the previous event as None.
            var outputAgents = ApplicationManager.Instance.GetOutputAgents();

            if (outputAgents != null)
            {
                foreach (var outputAgent in outputAgents)
                {
                    try
                    {
                        // Select is deferred. Each agent gets its own sequence, and the conversion
                        // runs again for every agent that enumerates it.
                        outputAgent.SetState(items.Select(item => Convert.ToEntityState(
                            new ChangeManagmentConditionEventArgs(item.NodeId,
                                ManagmentItemCondition.Unknown, item.ManagmentItemCondition,
                                ManagmentItemEvent.None, item.ManagmentItemEvent))));
                    }
                    catch (Exception exc)
                    {
                        Log.Error("Не удалось обновить состояние объектов Saymon: ", exc);
                    }
                }
            }
        }

        /// <summary>
        /// Изменились состояния устройств
        /// </summary>
        /// <param name="eventArgs"></param>
        private void DeviceSweeperOnChangeManagementItemCondition(ChangeManagmentConditionEventArgs eventArgs) => OnChangeManagementItemState(eventArgs, deviceSweeper);

        /// <summary>
        /// На данный момент так принудительно загружается класс и запускается статический конструктор
        /// </summary>
        public void RegisterManagementSweeper() => Log.Debug("Agent sweeper is registered.");

        /// <summary>
        /// Метод рассылает событие изменения состояния соотвествующего объекта Saymon
        /// всем подпытым на него агентам.
        /// </summary>
        /// <param name="e">Новое состояние устройства</param>
        /// <param name="sweeper"></param>
        private void OnChangeManagementItemState(ChangeManagmentConditionEventArgs e, ManagmentSweeper sweeper)
        {
            var outputAgents = ApplicationManager.Instance.GetOutputAgents();

            if (outputAgents != null)
            {
                // The node lookup runs only when debug logging is on. A missing node or empty keys
                // are logged as empty.
                if (Log.IsDebugEnabled)
                {
                    var node = ApplicationManager.Instance.GetDataController().GetNode(this, e.Guid);

                    Log.DebugFormat(
                        "Changed state from '{0}', Object: '{1} {2}': {3} => {4}, Evt: {5}",
                        sweeper.GetType().Name, 
                        new[] { node?.CustomKey, node?.Info.Key }.FirstOrDefault(s => !string.IsNullOrEmpty(s)), 
                        node?.Info.Number,
                        e.PreviousCondition, e.NewCondition, e.NewManagmentItemEvent);
                }

                foreach (var outputAgent in outputAgents)
                {
                    try
                    {
                        // Each change is sent as a one-element batch.
                        outputAgent.SetState(new[] {Convert.ToEntityState(e)});
                    }
                    catch (Exception exc)
                    {
                        Log.Error("Не удалось обновить состояние объектов Saymon: ", exc);
                    }
                }
            }
        }

        public void ExecuteCommand(CommandRequest commandRequest, AgentManager agentManager) => commandsManager.ExecuteCommand(commandRequest, agentManager);

        private bool disposed;

        private readonly ManagmentSweeper deviceSweeper;

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes a second Dispose, or the finalizer after Dispose, do nothing.
            if (!disposed)
            {
                disposed = true;
                // On the finalizer path the other objects may already be finalized, so
                // unsubscribing and disposing are done only on the explicit path.
                if (disposing)
                {
                    partitionSweeper.ChangeManagmentItemCondition -= PartitionSweeperOnChangeManagementItemCondition;
                    partitionSweeper.Start -= PartitionSweeperOnStart;
                    partitionSweeper.Stop -= PartitionSweeperOnStop;

                    partitionGroupSweeper.ChangeManagmentItemCondition -= PartitionGroupSweeperOnChangeManagementItemCondition;
                    relayGroupSweeper.ChangeManagmentItemCondition -= RelayGroupSweeperOnChangeManagementItemCondition;
                    extinguisherSweeper.ChangeManagmentItemCondition -= ExtinguisherSweeperOnChangeManagementItemCondition;
                    accessAreaSweeper.ChangeManagmentItemCondition -= AccessAreaSweeperOnChangeManagementItemCondition;

                    if (deviceSweeper != null)
                    {
                        deviceSweeper.DataChangeLite -= DeviceSweeperOnDataChangeLite;
                        deviceSweeper.ChangeManagmentItemCondition -= DeviceSweeperOnChangeManagementItemCondition;
                    }

                    // The worker thread is stopped before eventsSweeper is disposed.
                    eventsSweeper.TerminateThread();
                    eventsSweeper.Dispose();
                    commandsManager.Dispose();
                }
            }
        }

        ~AgentsSweeperManager()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(false);
        }
    }
}
