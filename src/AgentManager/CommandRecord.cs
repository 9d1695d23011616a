using System;
using Agent.Bridge;
using Agent.Core.Data;
using Core;
using Core.Common;
using Core.SApi;

namespace AgentManager
{
    internal class CommandRecord
    {
        /// <summary>
        /// Volatile, because a record is read and written from different threads. CommandDateTime
        /// is a struct and cannot be volatile.
        /// </summary>
        public volatile CommandRequest Request;

        public volatile CommandReply Reply;

        public volatile bool Replied;

        public DateTime CommandDateTime;

        /// <summary>
        /// Guid.Empty is the fallback passed to Return for the case without a command container.
        /// </summary>
        public Guid CommandToken => CommandContainer.Return(container => container.CommandToken, Guid.Empty);

        public volatile ExecutingCommandContainer CommandContainer;

        public volatile global::Agent.Core.IAgentManager AgentManager;
    }
}
