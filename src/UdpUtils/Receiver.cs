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
    ///     Получатель UDP пакетов с нарезкой больших сообщений
    /// </summary>
    public class Receiver
    {
        /// <summary>
        ///     Событие - получен объект
        /// </summary>
        private OnReceive OnReceiveEvent;

        /// <summary>
        ///     Поток приема
        /// </summary>
        private readonly Thread receiverThread;

        /// <summary>
        ///     Счетчик событий
        /// </summary>
        private int mainEventCounter;

        /// <summary>
        ///     UDP-клиент
        /// </summary>
        private readonly UdpClient udpClient;

        /// <summary>
        ///     Адрес отправителя
        /// </summary>
        private IPEndPoint endPoint;

        /// <summary>
        ///     Номер последнего пакета
        /// </summary>
        private long lastPacket = -1;

        /// <summary>
        ///     Следящий указатель последней порции в пакете
        /// </summary>
        private short lastPartNumber = -1;

        /// <summary>
        ///     Метод обратного вызова для вывода в форме
        /// </summary>
        /// <param name="time"></param>
        /// <param name="text"></param>
        /// <param name="mainIndex"></param>
        /// <param name="sendIndex"></param>
        public delegate void OnReceive(string time, string text, int mainIndex, int sendIndex);
        
        /// <summary>
        ///     Конструктор - создает слушателя на определенном порту
        /// </summary>
        /// <param name="port"></param>
        /// <param name="onReceive"></param>
        public Receiver(int port, OnReceive onReceive)
        {
            mainEventCounter = 0;
            udpClient = new UdpClient(port);
            endPoint = null;

            OnReceiveEvent += onReceive;

            // The thread starts inside the constructor, so callbacks may arrive before it returns,
            // and they always run on the receiving thread.
            receiverThread = new Thread(ThreadProc);
            receiverThread.Start();
        }

        /// <summary>
        ///     Процедура потока
        /// </summary>
        private void ThreadProc()
        {
            // IsAlive is read from within this thread itself, so the loop runs until Stop aborts
            // the thread.
            while (receiverThread.IsAlive)
            {                
                try
                {
                    // Receive blocks and overwrites endPoint with each datagram's sender.
                    // Datagrams shorter than the header throw, and the catch below reports them.
                    var udpPacketTemp = new UdpPacket(udpClient.Receive(ref endPoint));

                    // Если пакет не первый и уже пришел хоть 1 раз
                    if (lastPacket == udpPacketTemp.PacketNumber && lastPartNumber == udpPacketTemp.PartNumber)
                    {
                        // Вообще игнорируем пакет
                        continue;
                    }

                    // Sender sends every part three times, and the check above drops repeats of
                    // the part just accepted. A new packet number restarts tracking, so part 0 is
                    // expected next.
                    if (lastPacket != udpPacketTemp.PacketNumber)
                    {
                        // Если это новый пакет, то создаем новую коллекцию 
                        lastPacket = udpPacketTemp.PacketNumber;
                        lastPartNumber = -1;
                    }

                    // Если пришел следующий пакет
                    if (lastPartNumber + 1 == udpPacketTemp.PartNumber)
                    {
                        // Запоминаем текущую порцию
                        lastPartNumber = udpPacketTemp.PartNumber;

                        // Добавляем пакет в файл - без оптимизации
                        using (var fsData = new FileStream(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), $"{udpPacketTemp.PacketNumber.ToString()}.hex"), FileMode.Append))
                        {                            
                            // Only the part one past the last accepted one reaches here, so the
                            // file named after the packet number beside the executable grows in
                            // part order. Out-of-order parts are not written.
                            fsData.Write(udpPacketTemp.Data, 0, udpPacketTemp.Data.Length);
                            fsData.Flush();                            
                        }

                        if (udpPacketTemp.PartNumber == 0)
                        {
                            // Если пришел первый пакет, то надо уведомить пользователя
                            RaiseOnReceive(
                                DateTime.Now.ToLongTimeString(),
                                $"НАЧАЛО: получен первый кусок из {udpPacketTemp.Count}",
                                mainEventCounter,
                                0);
                        }
                    }

                    // Если это был последний пакет
                    if (lastPartNumber == udpPacketTemp.Count - 1)
                    {
                        // Reached once the last index is accepted, e.g. part 2 when Count is 3.
                        // With Count 1, both notices come from the same datagram.
                        RaiseOnReceive(
                            DateTime.Now.ToLongTimeString(),
                            "ПАКЕТ ПОЛУЕН ЦЕЛИКОМ",
                            mainEventCounter,
                            0);
                    }
                }
                catch (Exception e)
                {
                    // Errors are reported through the callback, and the loop keeps receiving.
                    RaiseOnReceive(DateTime.Now.ToShortTimeString(), e.ToString(), mainEventCounter, 0);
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
        private void RaiseOnReceive(string time, string text, int mainIdx, int sendIdx)
        {
            // Local copy, because Stop may set the field to null between the check and the call.
            var onReceiveEvent = OnReceiveEvent;
            if (onReceiveEvent != null)
            {
                onReceiveEvent(
                    time: time,
                    text: text,
                    mainIndex: mainIdx,
                    sendIndex: sendIdx);
            }
        }
        
        /// <summary>
        ///     Остановка
        /// </summary>
        public void Stop()
        {
            OnReceiveEvent = null;
            receiverThread.Abort();
            udpClient.Close();
        }
    }
}
