using Agent.Core.Data;

using Newtonsoft.Json;

namespace Agent.Core.Converters
{
    /// <summary>
    /// Класс для сериализации объектов в JSON.
    /// </summary>
    public static class JsonConverter
    {
        /// <summary>
        /// Конвертирует объект класса <see cref="EntityEvent"/> в строку JSON (<see cref="string"/>).
        /// </summary>
        /// <param name="entityEvent">Событие для сериализации</param>
        /// <returns>Событие, закодированное в JSON.</returns>
        public static string EntityEventConvert(EntityEvent entityEvent)
        {
            // Default settings are used, so EntityEvent's attributes alone decide the keys; a user
            // of -1 is omitted. A null argument gives the string "null".
            return JsonConvert.SerializeObject(entityEvent);
        }
    }
}
