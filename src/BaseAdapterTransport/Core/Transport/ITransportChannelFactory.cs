using Core.Adapters;

namespace BaseAdapterTransport.Core.Transport
{
    /// <summary>
    /// Фабрика транспортных каналов (IP/CLOUD/HID).
    /// </summary>
    public interface ITransportChannelFactory
    {
        /// <summary>
        /// Создаёт транспортной канал по указанному описанию.
        /// </summary>
        /// <param name="adapterName">Имя адаптера.</param>
        /// <param name="description">Описание настроек адаптера.</param>
        /// <param name="hidInformation">Метаданные HID-устройства.</param>
        /// <returns>Экземпляр адаптера.</returns>
        ITransportChannel CreateTransportChannel(string adapterName, AdapterDescription description, out IHidInformation hidInformation);
    }
}
