using System.Collections.Generic;
using Agent.Core.Data;

namespace Agent.Core {
    /// <summary>
    /// Определяет менеджер агента, являющийся посредником между агентом и фреймворком.
    /// </summary>
    public interface IAgentManager {

        /// <summary>
        /// Отправляет команды в фреймворк.
        /// </summary>
        /// <param name="commandRequest">Запрос на выполнение команд на устройстве.</param>
        void SendCommandRequest(CommandRequest commandRequest);
        /// <summary>
        /// Отправляет ответы на команды в фреймворк.
        /// </summary>
        /// <param name="commandReplies">Ответы на команды.</param>
        void SendCommandReply(IEnumerable<CommandReply> commandReplies);
    }
}
