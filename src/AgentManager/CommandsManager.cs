/*
 * Relays control commands from agent managers to the macro runner and routes each outcome back to
 * the agent manager that asked. ExecuteCommand maps the request's command code and object type to
 * a command GUID and resolves the requested numbers to configuration objects within the segment
 * whose controller UID matches. Any failure is answered at once with an error code; otherwise the
 * request is stored as a CommandRecord and started as a single macro step. When the runner reports
 * a finished step, the callback matches it by command token and replies. All three paths and the
 * background sweep share commandsList under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core;
using Agent.Core.Data;
using Core;
using Core.Common;
using Core.tree;
using Core.SApi;
using Core.SApi.Threading;
using Engine;
using Macros;

namespace AgentManager
{
    class CommandsManager : MainCustomThread
    {
        /// <summary>
        /// Commands waiting for a result, keyed in practice by CommandContainer.CommandToken; every
        /// read or write takes a lock on this list because the request path, the macro callback and
        /// the sweep thread run concurrently.
        /// </summary>
        private readonly List<CommandRecord> commandsList = new List<CommandRecord>();

        /// <summary>
        /// Starts the sweep thread, then subscribes to step-finished notifications; Dispose removes
        /// the same handler.
        /// </summary>
        public CommandsManager()
        {
            RunThread();
            MacrosRunner.Instance.AfterFinnishStep += SendCommandResultCallback;
        }

        public override int MainSleepInterval
        {
            get { return 200; }
        }

        protected override int WaitInterval
        {
            get { return 400; }
        }

        /// <summary>
        /// Runs on the worker thread: each pass reports liveness and sweeps answered commands, then
        /// sleeps 200 ms, leaving the loop when Terminate is set or WorriedSleep returns true.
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
        /// Under the lock, takes out every record already marked Replied; outside the lock, groups
        /// them by their AgentManager so each agent manager gets one SendCommandReply call with all
        /// of its replies. An empty list returns early; exceptions are only written to the console
        /// so the loop keeps running.
        /// </summary>
        private void SendAction()
        {
            try
            {
                CommandRecord[] commands;
                lock (commandsList)
                {
                    if (commandsList.Count == 0)
                    {
                        return;
                    }

                    //  удаляем из очереди выполненные команды
                    commands = commandsList.Where(record => record.Replied).ToArray();
                    commands.ForEach(command => commandsList.Remove(command));
                }
                //  раскидываем отчеты по командам по  агентордам
                commands.GroupBy(record => record.AgentManager).ForEach(records =>
                    records.Key.SendCommandReply(records.Select(record => record.Reply)));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Unsubscribes from the runner's singleton event only on explicit disposal, so the runner
        /// no longer holds this instance through the handler.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) MacrosRunner.Instance.AfterFinnishStep -= SendCommandResultCallback;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs for every finished step from any macro; a result whose CommandToken matches no
        /// pending record is ignored. The matching record is removed under the lock, so a second
        /// result with the same token finds nothing and sends nothing.
        /// </summary>
        private void SendCommandResultCallback(Guid macroDataGuid, MacroExecutor.StepResults stepResults,
            Core.Commands.Params.CallbackParams.BaseWcfCommandResult commandResult)
        {
            CommandRecord commandRecord;
            lock (commandsList)
            {
                commandRecord = commandsList.FirstOrDefault(record => record.CommandToken.Equals(commandResult.CommandToken));
                if (commandRecord == null) return;
                commandsList.Remove(commandRecord);
            }

            // A successful step passes the command's own Result through as the error code; any
            // other step result replaces it with 255, e.g. a failed step whose Result is 0 still
            // replies 255.
            commandRecord.Reply.ErrorCode = stepResults == MacroExecutor.StepResults.Success ? commandResult.Result : 255;
            commandRecord.Replied = true;
            // Sent outside the lock, to the agent manager that issued the request only.
            commandRecord.AgentManager.SendCommandReply(new List<CommandReply>() {commandRecord.Reply});
        }

        /// <summary>
        /// Each call gets a fresh random CommandToken, which is the only key the callback uses to
        /// find the record again.
        /// </summary>
        private ExecutingCommandContainer GetExCommandContainerByCommandRequest(CommandRequest commandRequest)
        {
            return new ExecutingCommandContainer
                   {
                       CommandGuid = GetCommandGuidByCode(commandRequest.Command, commandRequest.ObjType),
                       CommandToken = Guid.NewGuid(),
                       ObjectsFor = GetObjectsForByNumbers(commandRequest.Numbers, commandRequest.ObjType, commandRequest.ControllerUid)
                   };
        }

        /// <summary>
        /// Converts request numbers to object GUIDs inside the segment whose controller UID equals
        /// controllerUid. Without such a segment the result is empty, which ExecuteCommand answers
        /// with 251.
        /// </summary>
        private IEnumerable<PairGuids> GetObjectsForByNumbers(int[] requestNumbers, int requestObjType, string controllerUid)
        {
            var result = new List<PairGuids>();
            var dc = ApplicationManager.Instance.GetDataController();
            // A segment matches only if its controller node's Info is an IUniqueDevice whose
            // GetUID() equals controllerUid; the Return calls fall back to null and then false
            // when the node or Info is missing.
            var dcSegment = dc.GetSegments(this).FirstOrDefault(
                    segmentNode =>
                        dc.GetSegmentControllerNode(this, segmentNode.Guid).Return(node => node.Info as IUniqueDevice, null).Return(ksgInfo => ksgInfo.GetUID().Equals(controllerUid), false)) as SegmentTreeNode;
            if (dcSegment == null) return result;

            // Type 0 is looked up on the segment itself, types 1 to 3 on the segment's System, and
            // type 4 by ID. Any other type matches no case and leaves the empty list.
            switch (requestObjType)
            {
                //ContentDeviceType - трективожные извещатели
                case 0:
                    // Types 0 to 3 keep the first guid per number; numbers that resolve to
                    // Guid.Empty are dropped, so an unknown number leaves an empty list for the
                    // caller to reject with 251.
                    result = requestNumbers.Select(number => dcSegment.GetGuidFromNumber<LonPartitionTreeNode, BaseCustomInfo>(number).FirstOrDefault())
                                           .Where(guid => !guid.Equals(Guid.Empty)).Select(guid => new PairGuids(guid)).ToList();
                    break;
                //PartitionGroup - группы разделов
                case 1:
                    result = requestNumbers.Select(number => dcSegment.System.GetGuidFromNumber<GlobalPartitionGroupTreeNode, BaseCustomInfo>(number).FirstOrDefault())
                                           .Where(guid => !guid.Equals(Guid.Empty)).Select(guid => new PairGuids(guid)).ToList();
                    break;
                //OutputGroups - группы выходов
                case 2:
                    result = requestNumbers.Select(number => dcSegment.System.GetGuidFromNumber<OutputGroupTreeNode, BaseCustomInfo>(number).FirstOrDefault())
                                           .Where(guid => !guid.Equals(Guid.Empty)).Select(guid => new PairGuids(guid)).ToList();
                    break;
                //ACSection - ОДЗ
                case 3:
                    result = requestNumbers.Select(number => dcSegment.System.GetGuidFromNumber<AccessAreaTreeNode, BaseCustomInfo>(number).FirstOrDefault())
                                           .Where(guid => !guid.Equals(Guid.Empty)).Select(guid => new PairGuids(guid)).ToList();
                    break;
                //Section - разделы
                case 4:
                    // Numbers that resolve to Guid.Empty are dropped here too, so an unknown ID
                    // leaves an empty list for the caller to reject with 251.
                    result = requestNumbers.Select(number => dcSegment.GetGuidFromID(number))
                                           .Select(guid => guid.Equals(Guid.Empty) ? null : new PairGuids(guid)).Where(pair => pair != null).ToList();
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns the GUID of the command for a command code and object type, or Guid.Empty when
        /// the pair is not listed. For example, code 2 with type 3 has no inner case, so the result
        /// stays empty and ExecuteCommand replies 252. Code 4 is accepted only for type 0, and code
        /// 100 only for type 4.
        /// </summary>
        private Guid GetCommandGuidByCode(int requestCommand, int targetType)         //targetType == ObjType из CommandRequest
        {
            var result = Guid.Empty;
            switch (requestCommand)
            {
                //Взять под охрану
                case 0:
                    switch (targetType)
                    {
                        //ContentDeviceType - трективожные извещатели
                        case 0:
                            result = new Guid("1F9ECC39-C49E-4B41-A809-A1D7BAD867A2");
                            break;
                        //PartitionGroup - группы разделов
                        case 1:
                            result = new Guid("080EC455-612A-40BB-9D4C-63ED25712262");
                            break;
                        //ACSection - ОДЗ
                        case 3:
                            result = new Guid("817CB026-A4F3-487A-A66D-D6C894269D43");
                            break;
                    }
                    break;
                //Взять под охрану с обходом
                case 1:
                    switch (targetType)
                    {
                        //ContentDeviceType - трективожные извещатели
                        case 0:
                            result = new Guid("F989BE22-3743-4381-87E2-0AB6C4354172");
                            break;
                        //PartitionGroup - группы разделов
                        case 1:
                            result = new Guid("1B12ED1F-3A01-4712-B697-AB126B015D95");
                            break;
                        //ACSection - ОДЗ
                        case 3:
                            result = new Guid("8B2A9C3C-FCE0-4AC7-A198-BEDD532E9ADF");
                            break;
                    }
                    break;
                //Снять с охраны
                case 2:
                    switch (targetType)
                    {
                        //ContentDeviceType - трективожные извещатели
                        case 0:
                            result = new Guid("49986087-D147-47ba-925F-5496F79060E9");
                            break;
                        //PartitionGroup - группы разделов
                        case 1:
                            result = new Guid("06DD0066-303A-4956-8D83-C4F57374EB65");
                            break;
                    }
                    break;
                //Перевести в режим тревоги
                case 3:
                    switch (targetType)
                    {
                        //ContentDeviceType - трективожные извещатели
                        case 0:
                            result = new Guid("19437BE8-24DB-469E-813C-4A06C1D6472D");
                            break;
                        //PartitionGroup - группы разделов
                        case 1:
                            result = new Guid("50958397-D303-4929-B6BF-9ACD2ED2683B");
                            break;
                    }
                    break;
                //Временный саброс тревоги раздела
                case 4:
                    if (targetType == 0)
                    {
                        result = new Guid("202E766A-8066-4059-A721-B390372ED6D0");
                    }
                    break;
                //Выполнить макрос
                case 100:
                    if (targetType == 4)
                    {
                        result = new Guid("072FD8B6-806E-4522-9923-451F9E5F5939");
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Entry point for one request from an agent manager. The checks run in order: runner not
        /// running gives 253, an unknown command gives 252, and no resolved objects gives 251. Each
        /// early reply is sent synchronously to agentManager only. A request that passes all checks
        /// gets no reply here; its reply comes later through SendCommandResultCallback.
        /// </summary>
        public void ExecuteCommand(CommandRequest commandRequest, IAgentManager agentManager)
        {
            // ErrorCode stays -1 until a check or the step result overwrites it.
            var reply = new CommandReply
            {
                RequestId = commandRequest.RequestId,
                ControllerUid = commandRequest.ControllerUid,
                ErrorCode = -1
            };

            var macrosRunner = MacrosRunner.Instance;
            if (!macrosRunner.Running)
            {
                Console.WriteLine("MacroRunner не стартован");
                reply.ErrorCode = 253;
                agentManager.SendCommandReply(new[] { reply });
                return;
            }
            // Both the command GUID and the object list are resolved here, before either is
            // checked.
            var commandContainer = GetExCommandContainerByCommandRequest(commandRequest);

            if (Guid.Empty.Equals(commandContainer.CommandGuid))
            {
                Console.WriteLine("Не удалось определить команду");
                reply.ErrorCode = 252;
                agentManager.SendCommandReply(new[] { reply });
                return;
            }
            if (!commandContainer.ObjectsFor.Any())
            {
                Console.WriteLine("Не удалось определить элементы конфигурации по номерам");
                reply.ErrorCode = 251;
                agentManager.SendCommandReply(new[] { reply });
                return;
            }
            var commandRecord = new CommandRecord
                                {
                                    AgentManager = agentManager,
                                    CommandContainer = commandContainer,
                                    CommandDateTime = DateTime.Now,
                                    Request = commandRequest,
                                    Reply = reply
                                };

            // The record is added before the step is started, so a step that finishes immediately
            // still finds its token in the list when the callback runs.
            lock (commandsList)
            {
                commandsList.Add(commandRecord);
            }
            macrosRunner.StartStepsSetImmediately(new List<MacroExecutionIntegralCommandStep> { new MacroExecutionIntegralCommandStep(commandRecord.CommandContainer) }, 150u);
            Console.WriteLine("Команда " + commandRecord.CommandContainer.CommandToken + " принята на исполнение");
        }
    }
}
