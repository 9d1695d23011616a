using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UdpUtils
{
    /// <summary>
    ///     Получатель UDP пакетов с нарезкой больших сообщений
    /// </summary>
    public class Receiver2
    {        
        /// <summary>
        ///     Событие - получен объект
        /// </summary>
        private OnReceive2 OnReceiveEvent;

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
        ///     Структура передачи контекста из потока
        /// </summary>
        private class UdpState
        {
            /// <summary>
            /// One instance is passed to every BeginReceive, so each callback can reach the client
            /// and start the next receive.
            /// </summary>
            public UdpClient UdpClient;
            public IPEndPoint EndPoint;
        }

        /// <summary>
        ///     Обработанные пакеты
        /// </summary>
        private readonly Dictionary<IPEndPoint, Dictionary<long, List<UdpPacket>>> packetParts =
            new Dictionary<IPEndPoint, Dictionary<long, List<UdpPacket>>>();

        /// <summary>
        ///     Очередь полученных пакетов
        /// </summary>
        private readonly Queue<byte[]> receivedQueue = new Queue<byte[]>();

        /// <summary>
        ///     Конструктор - создает слушателя на определенном порту
        /// </summary>
        /// <param name="port"></param>
        /// <param name="onReceive"></param>
        public Receiver2(int port, OnReceive2 onReceive)
        {
            mainEventCounter = 0;
            udpClient = new UdpClient(port);
            endPoint = null;

            OnReceiveEvent += onReceive;

            receiverThread = new Thread(ThreadProc);
            receiverThread.Start();
        }

        /// <summary>
        ///     Обработчик событий UDP-сообщений
        /// </summary>
        /// <param name="result"></param>
        private void ReceiveCallback(IAsyncResult result)
        {
            // Every path ends by starting the next receive or by returning, so only one receive is
            // pending at a time and callbacks never overlap. lastPacket and lastPartNumber rely on
            // that and are not locked.
            UdpClient receiver = ((UdpState)(result.AsyncState)).UdpClient;
            IPEndPoint remoteEndPoint = ((UdpState)(result.AsyncState)).EndPoint;

            UdpPacket udpPacketTemp;
            try
            {
                udpPacketTemp = new UdpPacket(receiver.EndReceive(result, ref remoteEndPoint));
                // endPoint follows the latest sender, and ProcessPacket and DropPacket key their
                // lookups on it.
                endPoint = remoteEndPoint;
            }
            catch (ArgumentException ex)
            {
                // A datagram shorter than the header is logged and skipped, and receiving
                // continues.
                log.Error("Получен некорректный UDP-пакет", ex);
                ReceiveNext(result);
                return;
            }
            catch (ObjectDisposedException)
            {
                // Stop закрыл клиента
                return;
            }
            catch (SocketException ex)
            {
                log.Error("Ошибка приема UDP-пакета", ex);
                ReceiveNext(result);
                return;
            }

            // Если пакет не первый и уже пришел хоть 1 раз
            if (lastPacket == udpPacketTemp.PacketNumber && lastPartNumber == udpPacketTemp.PartNumber)
            {
                // Вообще игнорируем пакет
                ReceiveNext(result);
                return;
            }

            // The check above drops the threefold repeats Sender produces. A new packet number
            // discards the previous packet and replaces this sender's whole dictionary, so only
            // one packet per sender is held.
            if (lastPacket != udpPacketTemp.PacketNumber)
            {
                // Если это новый пакет, то удаляем из основного окна
                DropPacket(lastPacket);
                // А новый пакет заносим в список
                lastPacket = udpPacketTemp.PacketNumber;
                lastPartNumber = -1;

                lock (packetParts)
                {
                    packetParts[endPoint] = new Dictionary<long, List<UdpPacket>>();
                }
            }

            // Если пришел следующий пакет
            if (lastPartNumber + 1 == udpPacketTemp.PartNumber)
            {
                // Запоминаем текущую порцию
                lastPartNumber = udpPacketTemp.PartNumber;

                // Добавляем пакет в главный список
                lock (packetParts)
                {
                    // Проверяем существование записи
                    if (udpPacketTemp.PartNumber == 0)
                    {
                        // Первая порция - создаем коллекцию                        
                        packetParts[remoteEndPoint][udpPacketTemp.PacketNumber] =
                            new List<UdpPacket> { udpPacketTemp };
                    }
                    else if (udpPacketTemp.PartNumber > 0)
                    {
                        // Остальные порции - добавляем их в коллекцию
                        packetParts[remoteEndPoint][udpPacketTemp.PacketNumber].Add(udpPacketTemp);
                    }
                }

                
            }
            else
            {
                // Неверный следующий пакет - исходные данные тоже недействительны
                // Udp-пакеты настраиваем так, чтобы они здесь не терялись
                // Но если приходит неверный пакет, то попросту сбрасываем всю пачку
                DropPacket(lastPacket);
                // After a gap, this reset makes every later part of the same packet look like a
                // new packet that then fails the order check. For parts 0, 2, 3: part 2 drops the
                // packet and part 3 is dropped too, so nothing is delivered until another part 0
                // arrives.
                lastPacket = -1;
                lastPartNumber = -1;
            }

            // Если это был последний пакет
            if (lastPartNumber == udpPacketTemp.Count - 1)
            {
                // Отправляем пакет на обработку
                ProcessPacket(udpPacketTemp.PacketNumber);
            }

            // Ждем следующий UDP-пакет
            ReceiveNext(result);
        }

        /// <summary>
        ///     Ожидание следующего UDP-пакета, если Stop еще не закрыл клиента
        /// </summary>
        /// <param name="result"></param>
        private void ReceiveNext(IAsyncResult result)
        {
            try
            {
                ((UdpState)(result.AsyncState)).UdpClient.BeginReceive(ReceiveCallback, result.AsyncState);
            }
            catch (ObjectDisposedException)
            {
                // Stop закрыл клиента
            }
        }

        /// <summary>
        ///     Обработка пакета в основном окне
        /// </summary>
        /// <param name="packetNumber"></param>
        private void ProcessPacket(long packetNumber)
        {
            var bytes = new List<byte>();
            // Monitor locks are re-entrant, so calling DropPacket while holding this lock does not
            // deadlock.
            lock (packetParts)
            {
                if (!packetParts.TryGetValue(endPoint, out Dictionary<long, List<UdpPacket>> endPointDictionary))
                {
                    // Если контекста нет - вообще выходим
                    DropPacket(packetNumber);
                    return;
                }
                if (!endPointDictionary.TryGetValue(packetNumber, out List<UdpPacket> udpPartList))
                {
                    // Если контекста нет - вообще выходим
                    DropPacket(packetNumber);
                    return;
                }
                // Parts are already appended in order; sorting by PartNumber keeps the bytes in
                // part order regardless.
                foreach (var part in from part in packetParts[endPoint][packetNumber]
                                     orderby part.PartNumber
                                     select part)
                {
                    bytes.AddRange(part.Data);
                }
            }

            // A packet whose parts carry no data is dropped without an event, so the queue never
            // holds an empty array.
            if (bytes.Count == 0)
            {
                // Если контекста нет - вообще выходим
                DropPacket(packetNumber);
                return;
            }

            // Добавляем результат в UDP-очередь
            lock (receivedQueue)
            {
                // The result is queued before the event fires, so a handler can call GetQueueItem
                // straight away. The event itself carries no data.
                receivedQueue.Enqueue(bytes.ToArray());
            }

            // Дропаем пакет           
            DropPacket(packetNumber);
            
            var onReceiveEvent = OnReceiveEvent;
            if (onReceiveEvent != null)
            {
                onReceiveEvent.Invoke();
            }
        }

        /// <summary>
        ///     Очистка пакета из памяти
        /// </summary>
        /// <param name="packetNumber"></param>
        private void DropPacket(long packetNumber)
        {
            lock (packetParts)
            {
                if (!packetParts.TryGetValue(endPoint, out Dictionary<long, List<UdpPacket>> endPointDictionary))
                {
                    // Если контекста нет - вообще выходим
                    return;
                }
                packetParts[endPoint].Remove(packetNumber);
            }
        }

        /// <summary>
        ///     Возврат пришедшего во внешний код
        /// </summary>
        public byte[] GetQueueItem()
        {
            byte[] result;
            lock (receivedQueue)
            {
                result = receivedQueue.Count > 0 ? receivedQueue.Dequeue() : null;
            }
            // Returns an empty array instead of null when nothing is queued. Since empty packets
            // are never queued, length 0 always means an empty queue.
            return result ?? new byte[0];
        }

        /// <summary>
        ///     Процедура потока
        /// </summary>
        private void ThreadProc()
        {
            // Создаем UDP-данные
            var udpState = new UdpState() { EndPoint = endPoint, UdpClient = udpClient };

            try
            {
                // Начинаем получать данные
                udpClient.BeginReceive(ReceiveCallback, udpState);

                while (receiverThread.IsAlive)
                {
                    // This thread only starts the first receive. The work happens in callbacks,
                    // and this loop keeps the thread alive until Stop aborts it.
                    Thread.Sleep(100);
                }
            }
            catch (System.Exception e)
            {
                log.Error("Ошибка в потоке получателя UDP-пакетов", e);
            }
        }

        /// <summary>
        ///     Остановка
        /// </summary>
        public void Stop()
        {
            OnReceiveEvent = null;
            receiverThread.Abort();
            // Closing makes the pending EndReceive or the next BeginReceive throw
            // ObjectDisposedException, which ends the chain of receives.
            udpClient.Close();
        }

        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///     Метод обратного вызова для получения событий
        /// </summary>
        public delegate void OnReceive2();
    }
}
