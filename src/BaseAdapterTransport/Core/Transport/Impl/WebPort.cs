/*
 * Implements a TCP client channel to the host and port of a URI. Open connects with a bounded wait
 * and sets 90-second stream timeouts. Write and Read move bytes through the network stream and
 * stamp the time of the last activity. A failed write or read, a zero-byte read or a failed
 * inactivity check closes the client and raises a flag. IsConnected is used by both Open and
 * IsOpen and reports closed until the next successful Open clears the flags. Read returns at most
 * 100 bytes per call.
 */
using System;
using System.Net.Sockets;
using Core.SApi;
using Core.Utils;
using log4net;

namespace BaseAdapterTransport.Core.Transport.Impl
{
    /// <summary>
    /// Сетевой порт.
    /// </summary>
    /// <remarks>
    /// https://msdn.microsoft.com/ru-ru/library/system.net.sockets.tcpclient.aspx
    /// </remarks>
    public class WebPort : ITransportChannel
    {
        // ******************************************** Fields & constants ********************************************
        private static readonly ILog log = LogManager.GetLogger(typeof (WebPort));

        private readonly Uri uri;
        private TcpClient client;
        /// <summary>
        /// The three closedBy flags record why the link dropped; each makes IsConnected return
        /// false, and only a successful Open clears them.
        /// </summary>
        private volatile bool closedByOtherSide;
        private volatile bool closedByException;
        private volatile bool closedByTimeout;
        /// <summary>
        /// Inactivity limit in milliseconds, checked against lastActivityTicks in IsConnected.
        /// </summary>
        public const int uactivityTimeout = 60000;
        /// <summary>
        /// Environment.TickCount, in milliseconds, at the last successful Open, Write or Read.
        /// </summary>
        private volatile int lastActivityTicks;
        private string channelIdent;
        private bool disposed;

        // ********************************************* Construction *********************************************
        public WebPort(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException("uri");

            this.uri = uri;
        }

        // ********************************************* Public members *********************************************
        public string ChannelIdent
        {
            get { return channelIdent ?? (channelIdent = string.Format("IP: {0}:{1}", uri.Host, uri.Port)); }
        }

        public bool IsOpen
        {
            get
            {
                // IsOpen has side effects: through IsConnected it may close an idle connection or
                // send a zero-byte probe.
                if (disposed || client?.Client == null) return false;

                return IsConnected();
            }
        }

        public string OpenError { get; private set; }

        /// <summary>
        /// Открытие сетевого порта.
        /// </summary>
        /// <returns>Успешность операции.</returns>
        public bool Open()
        {
            // A live connection is kept as it is, so Open is cheap when already connected;
            // IsConnected may itself close a timed-out client first.
            if (IsConnected()) return true;

            Check.RequireNotNull(uri);

            try
            {
                OpenError = string.Empty;
                // Drops any previous client before a fresh TcpClient is created.
                Close();
                log.Debug(ChannelIdent + ": Подключение…");
                client = new TcpClient();
                var ar = client.BeginConnect(uri.Host, uri.Port, null, null);
                // Waits at most 30 s for the connect. On timeout the client is closed and the
                // method returns false with OpenError set.
                if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30d)))
                {
                    var message = ChannelIdent + ": Ошибка подключения.";

                    // Close clears OpenError, so the message has to be set after it, as in the
                    // catch below.
                    Close();
                    OpenError = message;
                    log.Debug(message);
                    return false;
                }

                // EndConnect throws SocketException if the connect failed, and the catch below
                // turns that into false with OpenError set to its message; other exception types
                // are not caught here.
                client.EndConnect(ar);
                var stream = client.GetStream();
                // Blocking stream Read and Write wait at most 90 seconds each.
                stream.ReadTimeout = 90000;
                stream.WriteTimeout = 90000;
                OpenError = string.Empty;
                // Resetting the activity stamp and the flags is needed because IsConnected checks
                // them; without it a reopened port would still report closed.
                lastActivityTicks = Environment.TickCount;
                closedByOtherSide = false;
                closedByTimeout = false;
                closedByException = false;
                log.Debug(ChannelIdent + ": Успешное подключение.");
                return true;
            }
            catch (SocketException e)
            {
                Close();
                OpenError = e.Message;
                log.Debug(ChannelIdent + ": Исключение при подключении.", e);
                return false;
            }
        }

        /// <summary>
        /// Закрытие сетевого порта.
        /// </summary>
        public void Close()
        {
            Check.RequireNotNull(uri);

            // Stream, socket and client are closed in separate try blocks, so a failure in one
            // step does not skip the rest; clearing client makes IsOpen and IsConnected report
            // false.
            if (client != null)
            {
                try
                {
                    client.GetStream()
                        .Dispose();
                }
                catch (Exception e)
                {
                    log.Debug(ChannelIdent + ": Исключение при закрытии соединения.", e);
                }

                try
                {
                    log.Debug(ChannelIdent + ": Закрытие канала связи…");
                    client.Client.Close();
                    client.Close();
                }
                catch (Exception e)
                {
                    log.Debug(ChannelIdent + ": Исключение при закрытии соединения.", e);
                }

                client.Client.SafeSafeDispose();
                client.SafeSafeDispose();
                client = null;
            }

            OpenError = string.Empty;
        }

        /// <summary>
        /// Осуществляет запись байтов в поток.
        /// </summary>
        /// <param name="buffer">Буфер с данными.</param>
        /// <param name="timeout">Таймаут.</param>
        /// <returns>Успешность операции.</returns>
        public bool Write(byte[] buffer, int timeout = 0)
        {
            // A null buffer returns false without touching the connection or its flags.
            if (buffer == null) return false;

            try
            {
                log.Debug(ChannelIdent + ": Отправка данных: " + Arrays.ArrayToString(buffer) + ".");
                // If client is null after an earlier Close, this call throws, and the catch below
                // handles it like any write failure.
                client.GetStream()
                    .Write(buffer, 0, buffer.Length);
                lastActivityTicks = Environment.TickCount;
                return true;
            }
            catch (Exception e)
            {
                log.Debug(ChannelIdent + ": Не удалось отправить данные: " + Arrays.ArrayToString(buffer) + ".", e);

                // Close runs only on the first failure; once closedByException is set, later
                // failures just return false until Open clears it.
                if (!closedByException)
                {
                    log.Debug(ChannelIdent + ": Закрытие соединения по исключению.");
                    Close();
                }

                closedByException = true;
            }

            return false;
        }

        /// <summary>
        /// Осуществляет чтение несколько байтов из потока.
        /// </summary>
        /// <param name="timeout">Таймаут.</param>
        /// <returns>Буфер с принятыми данными.</returns>
        public byte[] Read(int timeout = 0)
        {
            try
            {
                // Reads up to 100 bytes and blocks up to the 90-second ReadTimeout; longer
                // messages arrive over several calls.
                var buffer = new byte[100];
                var read = client.GetStream()
                    .Read(buffer, 0, buffer.Length);
                // Trims the array to the bytes received: 7 bytes read out of 100 gives a 7-byte
                // array.
                Array.Resize(ref buffer, read);

                // Zero bytes from a network stream means the remote side closed the connection;
                // the flag keeps IsConnected reporting closed until the next Open.
                if (read == 0)
                {
                    log.Debug(ChannelIdent + ": Закрытие соединения другой стороной.");
                    Close();
                    closedByOtherSide = true;
                    return null;
                }

                log.Debug(ChannelIdent + ": Приняты данные: " + Arrays.ArrayToString(buffer) + ".");
                lastActivityTicks = Environment.TickCount;
                return buffer;
            }
            catch (Exception e)
            {
                log.Debug(ChannelIdent + ": Не удалось прочитать данные.", e);

                // As in Write, only the first failure closes the client; the method then returns
                // null.
                if (!closedByException)
                {
                    log.Debug(ChannelIdent + ": Закрытие соединения по исключению.");
                    Close();
                }

                closedByException = true;
            }

            return null;
        }

        /// <summary>
        /// Освобождение ресурсов.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // ReSharper disable once GCSuppressFinalizeForTypeWithoutDestructor
            GC.SuppressFinalize(this);
        }
        
        // ********************************************** Service members **********************************************
        /// <summary>
        /// Освобождение ресурсов.
        /// </summary>
        /// <param name="disposing">Запрос на освобождение.</param>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Logs the closedBy flags and the stack trace before closing, and any exception
                // from Close is only logged.
                log.Debug($"{ChannelIdent}: Финализация. Статус ошибок при закрытии: closedByException={closedByException}, closedByOtherSide={closedByOtherSide}, closedByTimeout={closedByTimeout}.");
                log.Debug($"{ChannelIdent}: " + Environment.StackTrace);

                try
                {
                    Close();
                }
                catch (Exception e)
                {
                    log.Debug(ChannelIdent + ": Исключение при финализации.", e);
                }
            }

            // Set even on repeated calls, so IsOpen returns false from now on.
            disposed = true;
        }

        /// <summary>
        /// Проверка, что соединение всё ещё активно.
        /// </summary>
        /// <returns>Логическое значение (true, если подключение установлено).</returns>
        private bool IsConnected()
        {
            var socket = client?.Client;
            // Checks run cheapest first: missing socket, socket.Connected, the three closedBy
            // flags, the inactivity limit, and only then a network probe.
            if (socket == null) return false;
            if (socket.Connected == false) return false;
            if (closedByOtherSide) return false;
            if (closedByException) return false;
            if (closedByTimeout) return false;

            // When GetRemainderInterval of lastActivityTicks against uactivityTimeout is zero or
            // less, the link is treated as idle, marked closedByTimeout and closed.
            if ((lastActivityTicks.GetRemainderInterval(uactivityTimeout)) <= 0)
            {
                closedByTimeout = true;
                log.Debug(ChannelIdent + ": Закрытие соединения по истечению предельного времени отсутствия активности.");
                Close();
                return false;
            }

            // Blocking mode is saved and restored in finally, so the probe's switch to
            // non-blocking does not carry over into later blocking Read and Write calls.
            var blockingState = socket.Blocking;

            try
            {
                // ReSharper disable once ArrangeObjectCreationWhenTypeEvident
                byte[] tmp = new byte[1];
                socket.Blocking = false;
                // send ping
                socket.Send(tmp, 0, SocketFlags.None);
                // A zero-byte non-blocking Send probes the socket, and Connected is read again
                // afterwards; a SocketException counts as connected only for error 10035, when the
                // send would have blocked.
                return socket.Connected;
            }
            catch (SocketException e)
            {
                /* Err code 10035 == WSAEWOULDBLOCK */
                return e.NativeErrorCode == 10035;
            }
            finally
            {
                socket.Blocking = blockingState;
            }
        }

        /// <summary>
        /// Финализация сетевого порта.
        /// </summary>
        ~WebPort()
        {
            Dispose(false);
        }

    }
}
