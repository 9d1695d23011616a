/*
 * Sends one file to a receiver as numbered UDP datagrams. The constructor fixes the target
 * endpoint and starts a worker thread that runs once: it reads the first `*.hex` file beside the
 * assembly, cuts it into parts with `UdpPacket.GetPackets`, and sends every part three times. It
 * reports progress and errors through the `OnSend` callback, then clears the callback and aborts
 * its own thread. `Stop` does the same from outside and also closes the socket.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace UdpUtils
{
    /// <summary>
    ///     Отправитель UDP пакетов с нарезкой больших сообщений
    /// </summary>
    public class Sender
    {
        /// <summary>
        ///     IP-адрес приемника
        /// </summary>
        private readonly IPAddress ipAddress;

        /// <summary>
        ///     Порт приемника
        /// </summary>
        private readonly int port;

        /// <summary>
        ///     Событие - получен объект
        /// </summary>
        private OnSend SendEvent;

        /// <summary>
        ///     Поток приема
        /// </summary>
        private readonly Thread senderThread;

        /// <summary>
        ///     Счетчик событий
        /// </summary>
        private int mainEventCounter;

        /// <summary>
        ///     UDP-клиент
        /// </summary>
        private readonly UdpClient udpClient = new UdpClient();

        /// <summary>
        ///     Адрес отправителя
        /// </summary>
        private IPEndPoint endPoint;

        /// <summary>
        ///     Метод обратного вызова для вывода в форме
        /// </summary>
        /// <param name="time"></param>
        /// <param name="text"></param>
        /// <param name="mainIndex"></param>
        /// <param name="sendIndex"></param>
        public delegate void OnSend(string time, string text, int mainIndex, int sendIndex);

        /// <summary>
        ///     Конструктор - создает приемник с определенными параметрами
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="onSend"></param>
        public Sender(string ipAddress, int port, OnSend onSend)
        {
            // `IPAddress.Parse` throws on a malformed string, before any thread is started.
            this.ipAddress = IPAddress.Parse(ipAddress);
            this.port = port;

            mainEventCounter = 0;
            endPoint = new IPEndPoint(this.ipAddress, this.port);

            this.SendEvent += onSend;

            senderThread = new Thread(ThreadProc);
            senderThread.Start();
        }

        /// <summary>
        ///     Процедура потока
        /// </summary>
        private void ThreadProc()
        {
            // The body ends either in `Abort` or in `break`, so the loop makes a single pass.
            while (senderThread.IsAlive)
            {
                try
                {
                    var bytes = GetBytes();
                    // Clock ticks serve as the packet number, so each run gets its own number. The
                    // receivers start a new collection, or a new `<number>.hex` file, whenever
                    // this number changes.
                    var packetNumber = DateTime.Now.Ticks;
                    // Worked example: a 3000-byte file with 1400-byte parts gives 3 parts of 1400,
                    // 1400 and 200 data bytes. Each part gets a 19-byte header, making datagrams
                    // of 1419, 1419 and 219 bytes. An empty file gives no parts, and the run
                    // reports "0 of 0".
                    var packets = UdpPacket.GetPackets(bytes, 1400, 1, packetNumber);

                    RaiseOnSend(
                        DateTime.Now.ToLongTimeString(),
                        $"СТАРТ передачи пакетов {packets.Count()}",
                        mainEventCounter,
                        0);
                                        
                    var index = 0;

                    // The receivers accept only the part that follows the last one they kept.
                    // Parts therefore have to be sent in index order.
                    foreach (var package in packets)
                    {
                        Thread.Sleep(1);
                        // Three copies are sent per part. In the receivers, a copy whose packet
                        // and part numbers match the last part kept is skipped, so the repeats are
                        // ignored.
                        for (var i = 0; i < 3; i++)
                        {
                            // Отправляем пакет без разбора
                            int sendBytes;

                            // A short send resends the whole datagram after a 1 ms pause. It does
                            // not send the remainder.
                            do
                            {
                                sendBytes = udpClient.Send(package.Value, package.Value.Length, endPoint);
                                if (sendBytes != package.Value.Length)
                                {
                                    Thread.Sleep(1);
                                }
                            }
                            while (sendBytes < package.Value.Length);
                        }
                        index++;
                    }

                    RaiseOnSend(
                        DateTime.Now.ToLongTimeString(),
                        $"ОТПРАВЛЕНО пакетов {index} из {packets.Count()}",
                        mainEventCounter,
                        0);

                    // With `SendEvent` already null, the `RaiseOnSend` in the catch block finds no
                    // handler when the abort exception reaches it, so nothing is reported.
                    SendEvent = null;
                    senderThread.Abort();             
                }
                catch (Exception e)
                {
                    RaiseOnSend(DateTime.Now.ToShortTimeString(), e.ToString(), mainEventCounter, 0);
                    break;
                }
            }
        }

        /// <summary>
        ///     Метод запуска форматированного события
        /// </summary>
        /// <param name="time"></param>
        /// <param name="text"></param>
        /// <param name="mainIdx"></param>
        /// <param name="sendIdx"></param>
        private void RaiseOnSend(string time, string text, int mainIdx, int sendIdx)
        {
            var sendEvent = SendEvent;
            if (sendEvent != null)
            {
                sendEvent(
                    time: time,
                    text: text,
                    mainIndex: mainIdx,
                    sendIndex: sendIdx);
            }
        }

        /// <summary>
        ///     Команда получения байтов для передачи
        /// </summary>
        /// <returns></returns>
        private byte[] GetBytes()
        {
            var directory = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            var files = directory.GetFiles("*.hex");
            if (files.Any())
            {
                // This takes whichever file `GetFiles` lists first. When no `.hex` file exists, an
                // empty array is returned.
                var file = files.FirstOrDefault();
                if (file != null)
                {
                    return File.ReadAllBytes(file.FullName);
                }
            }
            return new byte[] { };
        }

        /// <summary>
        ///     Остановка
        /// </summary>
        public void Stop()
        {
            // The callback is cleared before the abort, so no message is raised while the thread
            // unwinds.
            SendEvent = null;
            senderThread.Abort();
            udpClient.Close();
        }
    }
}
