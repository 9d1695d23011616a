using System.ComponentModel;

namespace BaseAdapterTransport.Core.Transport.Impl
{
    /// <summary>
    /// Ok is 0, so a default value means no error. The other explicit codes 1–11 identify failures
    /// numerically, and Description holds the display text.
    /// </summary>
    public enum CloudClientErrors
    {
        /// <summary>Ок</summary>
        [Description("Ок")]
        Ok = 0,

        /// <summary>
        /// These three report a missing required state: a connection, a closed proxy, an existing
        /// proxy.
        /// </summary>
        [Description("Отсутствет подключение")] ConnectBefore = 1,
        [Description("Закройте proxy-подключение")] CloseProxyBefore = 2,
        [Description("Отсутствет proxy-подключение")] CreateProxyBefore = 3,

        /// <summary>Клиент не подключен</summary>
        [Description("Клиент не подключен")]
        ClientOffline = 4,

        /// <summary>Таймаут исполнения команды</summary>
        [Description("Таймаут исполнения команды")]
        Timeout = 5,

        /// <summary>Клиент занят</summary>
        [Description("Клиент занят")]
        Busy = 6,

        /// <summary>
        /// Ошибка доставки данных клиенту.
        /// <para>При данной ошибке неопределено состояние клиента</para>
        /// </summary>
        [Description("Ошибка доставки данных клиенту")]
        SendProxyDataError = 7,

        /// <summary>Ошибка в процессе вызова обработчиков события <see cref="DevCloudProxyClient.Data"/> или <see cref="DevCloudProxyClient.Error"/> </summary>
        [Description("Ошибка в процессе вызова обработчиков события Data или Error")]
        HandlerError = 8,

        // ReSharper disable once CommentTypo
        /// <summary>Внутренняя ошибка</summary>
        [Description("Внутренняя ошибка")]
        InternalError = 9,
        /// <summary>Соединение закрыто</summary>
        [Description("Соединение закрыто")]
        Closed = 10,

        /// <summary>Неизвестная ошибка</summary>
        [Description("Неизвестная ошибка")]
        UnknownError = 11
    }
}
