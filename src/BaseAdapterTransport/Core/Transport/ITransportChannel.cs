using System;

namespace BaseAdapterTransport.Core.Transport
{
    /// <summary>
    /// Поведение транспорта, обменивающегося данными.
    /// </summary>
    public interface ITransportChannel : IDisposable
    {
        /// <summary>
        /// Идентификация канала: IP:PORT (TCP) или COMN@BAUDRATE (SERIAL) или...
        /// </summary>
        string ChannelIdent { get; }

        /// <summary>
        /// Статус канала связи: закрыт/открыт.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Описание последней ошибки при открытии канала связи.
        /// </summary>
        string OpenError { get; }

        /// <summary>
        /// Открытие канала связи.
        /// </summary>
        /// <returns>Успешность операции.</returns>
        bool Open();

        /// <summary>
        /// Закрытие канала связи.
        /// </summary>
        void Close();

        /// <summary>
        /// Осуществляет запись байтов в поток.
        /// </summary>
        /// <param name="buffer">Буфер с данными.</param>
        /// <param name="timeout">Таймаут.</param>
        /// <returns>Успешность операции.</returns>
        bool Write(byte[] buffer, int timeout = 0);

        /// <summary>
        /// Осуществляет чтение несколько байтов из потока.
        /// </summary>
        /// <param name="timeout">Таймаут.</param>
        /// <returns>Буфер с принятыми данными.</returns>
        byte[] Read(int timeout = 0);
    }
}
