using Agent.Core.Data;
using System;

namespace Agent.Core {
    /// <summary>
    /// Представляет формат входных данных агента.
    /// </summary>
    public interface IAgent: IOutputAgent {

        /// <summary>
        /// Отправляет данные указанного объекта.
        /// </summary>
        /// <typeparam name="T">Тип данных объекта.</typeparam>
        /// <param name="integralGuid">Интегральный Guid объекта.</param>
        /// <param name="object">Пакет данных.</param>
        void Payload<T>(Guid integralGuid, T @object);
    }
}
