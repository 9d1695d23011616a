using System;

namespace BaseAdapterTransport.Core.Transport
{
    /// <summary>
    /// Поведение транспорта, обменивающегося данными через HID-шину.
    /// </summary>
    public interface IHidTransport : ITransportChannel, IHidInformation, IDisposable
    {
        /// <summary>
        /// Событие возникает при подключении устройства к компьютерy.
        /// </summary>
        event EventHandler Inserted;

        /// <summary>
        /// Событие возникает при отключении устройства от компьютера.
        /// </summary>
        event EventHandler Removed;
    }
}
