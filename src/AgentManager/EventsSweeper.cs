/*
 * Collects hardware events and forwards them in batches to every registered output agent. After
 * RegisterInHWEventManager subscribes NewEventsAsync to the event manager, segment events are
 * queued under a lock. A background thread drains the queue about every 200 ms, converts each
 * event to an EntityEvent and sends the batch to each agent. Controller connect and disconnect
 * notifications are pushed to the agents directly on the caller's thread. Other members of the
 * event-sweeper interface do nothing or throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Agent.Bridge;
using Agent.Core.Data;
using Core;
using Core.Events;
using Core.SApi;
using Core.SApi.Threading;
using Core.tree;
using Engine;
using log4net;

namespace AgentManager
{
    class EventsSweeper : MainCustomThread, IHWEventSweeperInterface
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Events waiting for the next sweep; it is filled by NewEventsAsync and emptied by
        /// SendAction or ClearEvents, always under a lock on the list itself.
        /// </summary>
        private readonly List<CustomEventDescriptor> eventsQueue = new List<CustomEventDescriptor>();
        /// <summary>
        /// Set only by RegisterInHWEventManager, which also subscribes NewEventsAsync to its
        /// GotEvent.
        /// </summary>
        private IBaseHWEventManager hWEventManager;

        public override int MainSleepInterval
        {
            get { return 200; }
        }

        protected override int WaitInterval
        {
            get { return 500; }
        }

        public EventsSweeper()
        {
            RunThread();
        }


        /// <summary>
        /// Worker loop: reports liveness, drains the queue once, then sleeps 200 ms; it stops when
        /// Terminate is set or WorriedSleep returns true.
        /// </summary>
        protected sealed override void BaseThreadMethod(object syncObj, object[] parameters)
        {
            while (!Terminate)
            {
                StillAlive();

                SendAction();

                if (WorriedSleep(MainSleepInterval)) break;
            }
            StillAlive();
        }

        /// <summary>
        /// Resolves a segment GUID to a ControllerEntity built from the controller's UID. It
        /// returns null, after logging, when the controller node is missing or its Info is not an
        /// IUniqueDevice; callers treat null as nothing to send.
        /// </summary>
        private ControllerEntity GetControllerEntity(Guid segmentGuid)
        {
            var node = ApplicationManager.Instance.GetDataController().GetSegmentControllerNode(null, segmentGuid);
            if (node == null)
            {
                log.ErrorFormat("controller is not found: {0}", segmentGuid);
                return null;
            }
            var ksgInfo = node.Info as IUniqueDevice;
            if (ksgInfo == null)
            {
                log.ErrorFormat("controller is not IUniqueDevice: {0}", node.Guid);
                return null;
            }
            return new ControllerEntity(ksgInfo.GetUID());
        }

        #region Implementation of IHWEventSweeperInterface


        /// <summary>
        /// Notifies every output agent, in turn, that the segment's controller is connected.
        /// Returns quietly when there are no agents or the controller cannot be resolved.
        /// </summary>
        public void SegmentConnected(Guid segmentGuid)
        {
            try
            {
                var agents = ApplicationManager.Instance.GetOutputAgents().ToArray();
                //если в программе не зарегистирован ни один агент, то превая же отправка упадет по ссылке на объект
                if (!agents.Any()) return;
                var ks = GetControllerEntity(segmentGuid);
                if (ks == null) return;
                foreach (var agent in agents)
                {
                    try
                    {
                        agent.ControllerConnected(ks);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Ошибка в SegmentConnected при отправке в агента", ex);
                        // Rethrowing here means an agent that throws stops the agents after it
                        // from being notified, and the outer handler logs the error a second time
                        // before passing it to the caller.
                        throw;
                    }
                }
            }
            catch (Exception exception)
            {
                log.Error("Ошибка в SegmentConnected", exception);
                throw;
            }
        }

        /// <summary>
        /// Mirrors SegmentConnected for disconnection, with the same early returns and the same
        /// rethrow on the first agent that fails.
        /// </summary>
        public void SegmentDisconnected(Guid segmentGuid)
        {
            try
            {
                var agents = ApplicationManager.Instance.GetOutputAgents().ToArray();
                //если в программе не зарегистирован ни один агент, то превая же отправка упадет по ссылке на объект
                if (!agents.Any()) return;
                var ks = GetControllerEntity(segmentGuid);
                if (ks == null) return;
                foreach (var agent in agents)
                {
                    try
                    {
                        agent.ControllerDisconnected(ks);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Ошибка в SegmentDisconnected при отправке в агента", ex);
                        throw;
                    }
                }
            }
            catch (Exception exception)
            {
                log.Error("Ошибка в SegmentDisconnected", exception);
                throw;
            }
        }

        /// <summary>
        /// One sweep. The queue is copied and cleared in a single locked step, so events arriving
        /// during conversion or sending wait for the next pass. Events that fail conversion are
        /// logged and dropped, and a batch with nothing left is not sent. An agent that throws is
        /// logged without stopping delivery to the remaining agents, and the dropped events are not
        /// requeued.
        /// </summary>
        private void SendAction()
        {
            try
            {
                //если в программе не зарегистирован ни один агент, то превая же отправка упадет по ссылке на объект
                var agents = ApplicationManager.Instance.GetOutputAgents().ToArray();
                if (!agents.Any())
                {
                    //если в программе не зарегистирован ни один агент - очситстим очередь. 
                    //Иначе переполнится память, и программа 100% каннет. Очередь будет очищаться и при отправке, но лишним не будет.
                    lock (eventsQueue)
                    {
                        eventsQueue.Clear();
                    }
                    return;
                }

                CustomEventDescriptor[] eventsToSend;
                lock (eventsQueue)
                {
                    if (eventsQueue.Count == 0)
                    {
                        return;
                    }
                    eventsToSend = eventsQueue.ToArray();
                    eventsQueue.Clear();
                }
                var entityEvents = new List<EntityEvent>();
                foreach (var hwEvent in eventsToSend)
                {
                    try
                    {
                        entityEvents.Add(Agent.Bridge.Convert.ToEntityEvent(hwEvent));
                    }
                    catch (Exception ex)
                    {
                        log.Error("ToEntityEvent exception", ex);
                    }
                }
                //вдруг выяснилось, что для всех событий преобразование закончилось ремней, и ничего не надо отправлять
                if (!entityEvents.Any())
                {
                    return;
                }
                // All agents receive the same entityEvents list instance.
                foreach (var agent in agents)
                {
                    try
                    {
                        agent.SendEvents(entityEvents);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Не удалось отправить события в агенты: ", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                log.Error("Ошибка", ex);
            }
        }

        #endregion

        #region ISynchronizeInvoke

        /// <summary>
        /// The ISynchronizeInvoke members reject marshaling, and InvokeRequired reports false, so
        /// callers invoke directly on their own thread.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            throw new NotSupportedException();
        }

        public object EndInvoke(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        public object Invoke(Delegate method, Object[] args)
        {
            throw new NotSupportedException();
        }

        public bool InvokeRequired
        {
            get { return (false); }
        }

        #endregion

        public void BeforeProcess()
        {
        }
        public void AfterProcess()
        {
        }
        public void ObsoleteEvents(IEnumerable<CustomEventDescriptor> hwEvents)
        {
        }

        /// <summary>
        /// NewEvent is empty and NewEvents throws, so only NewEventsAsync adds to the queue.
        /// </summary>
        public void NewEvent(CustomEventDescriptor @event)
        {

        }

        public void NewEvents(IEnumerable<CustomEventDescriptor> events)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only SegmentEvent instances are queued; other event types are skipped without logging.
        /// The lock is held while the whole events sequence is enumerated and logged, so the sweep
        /// waits until the batch is fully queued.
        /// </summary>
        public void NewEventsAsync(IEnumerable<CustomEventDescriptor> events)
        {
            lock (eventsQueue)
            {
                foreach (var hwEvent in events)
                {
                    if (hwEvent is SegmentEvent)
                    {
                        log.Debug(
                            string.Format(
                                "To eventsQueue: EventTime = {2}, Number = {4}, Segment = {0}, Code = {1}, hex = {3}",
                                hwEvent.GetSegment(), hwEvent.GetEventType(),
                                hwEvent.GetEventDateTime().ToString(CultureInfo.CurrentCulture), hwEvent.GetHex(),
                                hwEvent.GetID()));
                        eventsQueue.Add(hwEvent);
                    }
                }
            }
        }

        public void InitialState(Guid segmentGuid, byte[][] states, InitialStateEventType type)
        {
        }

        public void InitialBreakState(Guid segmentGuid, byte[][] states, InitialStateEventType type)
        {
        }

        public void InitialStateAsync(Guid segmentGuid, byte[][] states, InitialStateEventType type)
        {
        }

        public void InitialBreakStateAsync(Guid segmentGuid, byte[][] states, InitialStateEventType type)
        {
        }

        public void BeforeInitStateEvent()
        {
        }

        public void AfterInitStateEvent()
        {
        }

        /// <summary>
        /// Discards all queued events that have not yet been sent.
        /// </summary>
        public void ClearEvents()
        {
            lock (eventsQueue)
            {
                eventsQueue.Clear();
            }
        }

        public Control SynchronizeObject()
        {
            throw new NotSupportedException();
        }

        public void StopListenEvents(Guid segmentGuid)
        {
        }

        /// <summary>
        /// A null manager is logged and rejected with NullReferenceException before any state
        /// changes.
        /// </summary>
        public void RegisterInHWEventManager(IBaseHWEventManager eventManager)
        {
            if (eventManager == null)
            {
                log.Error("hWEventManager is null");
                throw new NullReferenceException();
            }
            hWEventManager = eventManager;
            hWEventManager.GotEvent += NewEventsAsync;
        }
    }
}
