using System.Collections.Generic;
using Agent.Core.Data;

namespace Agent.Core {
    /// <summary>
    /// Определяет формат выходных данных агента.
    /// </summary>
    public interface IOutputAgent {

        /// <summary>
        /// Выполняет инициализацию контекста агента.
        /// </summary>
        /// <param name="dict">Параметры инициализации.</param>
        void Initialize(IDictionary<string, object> dict);

        /// <summary>
        /// Takes the same parameter dictionary as Initialize.
        /// </summary>
        void Reinitialize(IDictionary<string, object> dict);
        /// <summary>
        /// Выполняет запрос на построение дерева конфигурации.
        /// </summary>
        void BuildConfigurationTree(ICollection<Entity> array);
        /// <summary>
        /// Обновляет конфигурацию дерева объектов.
        /// </summary>
        /// <param name="array">Массив Entity с данными объектов, которые необходимо обновить.</param>
        void UpdateConfigurationTree(ICollection<Entity> array);

        /// <summary>
        /// Обновить координаты объекта-маяка
        /// </summary>
        /// <param name="data">Коллекция координат</param>
        void UpdateGeoData(ICollection<GeoData> data);

        /// <summary>
        /// Отправляет состояния сущностей в фреймворк.
        /// </summary>
        /// <param name="states">Состояния сущностей.</param>
        void SetState(IEnumerable<EntityState> states);

        /// <summary>
        /// Отправляет пакет событий в фреймворк.
        /// </summary>
        /// <param name="events">События.</param>
        void SendEvents(IEnumerable<EntityEvent> events);
        /// <summary>
        /// Отправляет ответы на команды в фреймворк.
        /// </summary>
        /// <param name="commandReplies">Ответы на команды.</param>
        void SendCommandReplies(IEnumerable<CommandReply> commandReplies);

        /// <summary>
        /// Connection notices carry only the controller UID; events and replies refer to the same
        /// UID through their ControllerUid fields.
        /// </summary>
        void ControllerConnected(ControllerEntity controllerEntity);
        void ControllerDisconnected(ControllerEntity controllerEntity);
    }
}
