/*
 * Abstract adapter that drives a device through an IPsAPI port, which derived classes assign
 * before use. Opening or OpeningWithAddress must succeed first: either one opens the port, reads
 * the adapter's domain, checks its type and records the version and address. Read, Write,
 * SetCommand and Reset then build packets, call CheckDomain and send them, mostly with up to four
 * attempts and random pauses. SetDelegate starts a 500 ms timer that polls the port for device
 * announcements and raises OnFindDevice. DeleteDelegate and Dispose set stop under lockObj, the
 * same lock the poll holds.
 */
using System;

using log4net;

using BaseAdapter.Address;
using BaseAdapter.Exceptions;

using Core;
using Core.SApi;

using BaseLonPackets.Packets;

using System.Threading;
using Core.Commands.Adapters;

namespace BaseLonPackets
{
    using System.Reflection;
    using System.Timers;

    /// <summary>
    /// Базовый класс для работы с com-wb адаптерам
    /// </summary>
    public abstract class BaseComWebiAdapter : BaseLonAdapter
    {
        /// <summary>
        /// Лог
        /// </summary>
        protected static readonly ILog Log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Порт адаптера (COM или TCP)
        /// </summary>
        protected IPsAPI port;

        /// <summary>
        /// Second of the two bytes read from adapter RAM at offset 0 during opening. It stays 0
        /// until an opening succeeds, and GetVersion returns it.
        /// </summary>
        private int version;

        /// <summary>
        /// The timer is created stopped; only SetDelegate starts it. Its Elapsed handler runs on a
        /// thread-pool thread every 500 ms.
        /// </summary>
        public BaseComWebiAdapter()
        {
            timer = new Timer();
            timer.Interval = 500;
            timer.Elapsed += timer_Elapsed;
        }

        /// <summary>
        /// Освобождаем ресурси адаптера
        /// </summary>
        public override void Dispose()
        {
            // Like Close and IsOpen, a null port (the adapter was never opened) is allowed.
            port?.Close();
            // As in DeleteDelegate, a poll in progress ends first and a queued one stops at the flag.
            lock (lockObj)
            {
                stop = true;
                timer.Dispose();
            }
        }

        /// <summary>
        /// Имя COM-порта
        /// </summary>
        public string PortName
        {
            get { return portName; }
        }

        /// <summary>
        /// Возвращает хэндл порта
        /// </summary>
        public override IntPtr GetHPort()
        {
            // A missing or closed port yields IntPtr.Zero rather than a stale handle.
            if (port != null && port.IsOpen)
            {
                return port.HPort;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Возвращает режим шифрования канала СМП
        /// </summary>
        protected override bool GetPortEncryptionMode()
        {
            // Needs port to be assigned, unlike IsOpen and Close, which accept null.
            return port.EncryptionMode;
        }

        /// <summary>
        /// Order: open the port, query domain entry 0, read 2 bytes of adapter RAM, check the
        /// adapter type, then store the version and address. A failure after the port opens closes
        /// the port before throwing.
        /// </summary>
        protected void Opening()
        {
            if (!port.Open() || !port.IsOpen)
            {
                throw new OpenAdapterException(PortName);
            }

            IAddres adapterAddress = QueryDomain(0);
            if (adapterAddress == null)
            {
                Log.Error("Ошибка вызова QueryDomain");
                port.Close();
                throw new QueryDomainException(PortName);
            }

            // Reads 2 bytes at offset 0, the same port call ReadAdapterRAM uses. The type check
            // sees them before data[1] is taken as the version.
            var data = port.ReadRAM(0, 2, 0);
            if (!CheckAdapterType(data))
            {
                port.Close();
                throw new OpenAdapterException(PortName);
            }

            version = data[1];
            // The adapter's own domain entry becomes this object's address, whereas
            // OpeningWithAddress imposes the caller's address.
            SetAdapterAddress(adapterAddress.DomenID, adapterAddress.DomenLenght,
                adapterAddress.SegmentAddres, adapterAddress.NodeAddres);
        }

        /// <summary>
        /// Like Opening, but it first matches the adapter's NID against the caller's address. It
        /// then writes that address into domain entry 0 if it differs, and finally reads the
        /// encryption mode.
        /// </summary>
        protected void OpeningWithAddress(IAddres address)
        {
            if (!port.Open() || !port.IsOpen)
            {
                throw new OpenAdapterException(PortName);
            }

            // When no NID can be obtained, the port is closed and the open fails.
            byte[] adapterNid = GetAdapterNid().Return(n => n.GetNID(), null);
            if (adapterNid == null)
            {
                port.Close();
                throw new OpenAdapterException(PortName);
            }

            // The check only runs when the caller's address carries an NID. A different NID means
            // another adapter is on this port.
            if (address.GetNID() != null && !ArraysEqual(adapterNid, address.GetNID()))
            {
                throw new ReplaceAdapterException(PortName);
            }

            IAddres adapterAddress = QueryDomain(0);
            if (adapterAddress == null)
            {
                Log.Error("Ошибка вызова QueryDomain");
                port.Close();
                throw new QueryDomainException(PortName);
            }

            // The caller's address object is changed in place to a one-byte domain. For example,
            // ShortDomenAddres 0x12 gives DomenID[0] = 0x12 and DomenLenght = 1.
            address.DomenID[0] = address.ShortDomenAddres;
            address.DomenLenght = 1;

            // Domain entry 0 is rewritten only when it differs, so an adapter that already holds
            // the address is not written to.
            if (!IsEqualAddress(adapterAddress, address))
            {
                if (!UpdateDomain(0, address))
                {
                    Log.Error("Ошибка вызова UpdateDomain");
                    Addres = null;
                    port.Close();
                    throw new UpdateDomainException();
                }
            }

            var data = port.ReadRAM(0, 2, 0);
            if (!CheckAdapterType(data))
            {
                port.Close();
                throw new OpenAdapterException(PortName);
            }

            version = data[1];
            SetAdapterAddress(address);

            // Only this opening path calls GetCryptoMode, after the port is open and the address
            // is set.
            GetCryptoMode();
        }

        /// <summary>
        /// Проверяет открыт ли порт
        /// </summary>
        public override bool IsOpen()
        {
            if (port == null)
            {
                return false;
            }
            
            return port.IsOpen;
        }

        /// <summary>
        /// Закрывает порт
        /// </summary>
        public override void Close()
        {
            if (port != null)
            {
                port.Close();
            }
        }

        /// <summary>
        /// Проверка доступности адаптера
        /// </summary>
        protected override bool IsOnline(IAddres address)
        {
            // Up to four probe reads of 2 bytes at offset 0 of main internal RAM, with a pause of
            // defaultInterval after each failure. The first read that returns data ends the loop.
            int i;
            for (i = 0; i < 4; i++)
            {
                if (Read(address, 2, 0, AdapterMemoryOperations.MainIntRAM)?.Data != null)
                {
                    break;
                }

                Thread.Sleep(defaultInterval);
            }

            // i reaches 4 only when all four reads returned no data.
            if (i >= 4)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Перезагрузка адаптера.
        /// </summary>
        public override bool Reset(IAddres addres)
        {
            // An UpdateDomainException means the address could not be set up, and it is reported
            // as false. Other exceptions from CheckDomain propagate.
            try
            {
                CheckDomain(addres);
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            Read read = new Read(addres, 2, 0, MemType.MainIntRAM, IsCryptoEnable);
            
            BaseCommand cmd = new Reset(addres, IsCryptoEnable);

            // Each attempt first probes the device with a 2-byte read. The reset is sent only when
            // that read gets a matching reply, so an unreachable device is never sent a reset. Up
            // to four attempts are made.
            for (int j = 0; j < 4; j++)
            {
                byte[] inStream = port.SendQueryAndGetReply(read.GetData(), 0);
                if (read.IsReply(inStream))
                {
                    inStream = port.SendQueryAndGetReply(cmd.GetData(), 0);
                    if (((IRequest)cmd).IsReply(inStream))
                    {
                        return true;
                    }
                }
                
                // A random pause from defaultInterval up to 1500 ms follows every failed attempt.
                Thread.Sleep(rnd.Next(defaultInterval, 1500));
            }
            
            return false;
        }

        /// <summary>
        /// Commands 47 and 31 get a single attempt. Every other command is retried up to four times
        /// while the port stays open. reply keeps the last received data even when false is
        /// returned.
        /// </summary>
        protected override bool SendQueryAndGetReply(BaseCommand command, out byte[] reply)
        {
            reply = null;
            var data = command.GetData();
            if (command.Command == 47
                || command.Command == 31)
            {
                reply = port.SendQueryAndGetReply(data);
                if (((IRequest)command).IsReply(reply))
                {
                    return true;
                }
            }
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    if (port.IsOpen)
                    {
                        reply = port.SendQueryAndGetReply(data);
                        if (((IRequest)command).IsReply(reply))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // A port that closes mid-loop ends the retries at once.
                        return false;
                    }

                    Thread.Sleep(rnd.Next(defaultInterval, 1500));
                }
            }

            return false;
        }

        /// <summary>
        /// Отправка команды по адаптеру
        /// </summary>
        public override BaseMessage SetCommand(IAddres addres, int command, byte[] data, int size)
        {
            // Codes 256 and 512 act on the adapter's own RAM and ignore addres and CheckDomain.
            // Any other code is sent to the addressed device as a SetCommand packet.
            switch (command)
            {
                case 256:
                    // data[0] is the number of bytes to read, and size is used as the read offset.
                    var readWB = new Read(data[0], size, MemType.AdapterRAM);
                    return new Message(port.ReadFromRS(readWB.GetData()), true);
                case 512:
                    // Here data is written whole, its length taken from data.Length, and size
                    // again serves as the RAM offset.
                    var writeWB = new Write(data, data.Length, size, MemType.AdapterRAM);
                    // Success returns an empty message and failure returns null.
                    return WriteToPort(writeWB.GetData(), defaultInterval)? new Message(new byte[0]): null;
                default:
                    SetCommand setCommand;
                    try
                    {
                        CheckDomain(addres);
                    }
                    catch (UpdateDomainException)
                    {
                        return null;
                    }

                    setCommand = new SetCommand(addres, (byte)command, data, IsCryptoEnable);

                    var packetData = setCommand.GetData();
                    // Acknowledged and unacknowledged services are written once without waiting
                    // for a reply, so success only means the write went out. A request waits for
                    // and returns the reply. Any other service type returns null.
                    switch (setCommand.TypeService)
                    {
                        case ServiceType.ACKN:
                        case ServiceType.UNACKD:
                            if (port.Write(packetData))
                            {
                                return new Message(new byte[0]);
                            }

                            break;
                        case ServiceType.REQUEST:
                            byte[] reply;
                            if (SendQueryAndGetReply(setCommand, out reply))
                            {
                                return new Message(reply);
                            }

                            break;
                    }

                    return null;
            }
        }

        /// <summary>
        /// Запись в память.
        /// </summary>
        /// <param name="addres">Пользовательский адрес устройства.</param>
        /// <param name="data">Сами данные записи.</param>
        /// <param name="size">Размер данных.</param>
        /// <param name="offset">Сдвиг.</param>
        public override bool Write(IAddres addres, byte[] data, int size, int offset, AdapterMemoryOperations operation)
        {
            // The addressed memory areas go through a Write packet for the matching MemType.
            // MainMCU uses a WriteMemory packet instead. The reply is discarded and only the send
            // result is returned.
            switch (operation)
            {
                case AdapterMemoryOperations.MainIntRAM:
                case AdapterMemoryOperations.MainIntROM:
                case AdapterMemoryOperations.MainExtRAM:
                case AdapterMemoryOperations.MainExtROM:
                case AdapterMemoryOperations.RFIntRAM:
                case AdapterMemoryOperations.RFIntROM:
                case AdapterMemoryOperations.RFExtRAM:
                case AdapterMemoryOperations.RFExtROM:
                    {
                        try
                        {
                            CheckDomain(addres);
                        }
                        catch (UpdateDomainException)
                        {
                            return false;
                        }

                        Write writeCmd = new Write(addres, data, size, offset, operation.ToMemType(), IsCryptoEnable);
                        byte[] response;
                        return SendQueryAndGetReply(writeCmd, out response);
                    }

                case AdapterMemoryOperations.MainMCU:
                    {
                        try
                        {
                            CheckDomain(addres);
                        }
                        catch (UpdateDomainException)
                        {
                            return false;
                        }

                        var writeMemCmd = new WriteMemory(addres, 0, offset, 0, data, size, IsCryptoEnable);
                        byte[] response;
                        return SendQueryAndGetReply(writeMemCmd, out response);
                    }

                // Writing adapter RAM is done through SetCommand code 512, not here.
                case AdapterMemoryOperations.AdapterRAM:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException("operation", operation, null);
            }
        }

        /// <summary>
        /// Up to four writes with the given timeout, with a random pause after each failed one.
        /// </summary>
        protected override bool WriteToPort(byte[] array, int timeOut)
        {
            for (int i = 0; i < 4; i++)
            {
                if (port.Write(array, timeOut))
                {
                    return true;
                }
                
                Thread.Sleep(rnd.Next(defaultInterval, 1500));
            }
            
            return false;
        }

        protected override bool WriteToPortWithoutRepeat(byte[] array)
        {
            return port.Write(array);
        }

        /// <summary>
        /// Чтение памяти
        /// </summary>
        /// <param name="addres">Адрес.</param>
        /// <param name="size">Размер данных.</param>
        /// <param name="offset">Сдвиг.</param>
        public override BaseMessage Read(IAddres addres, int size, int offset, AdapterMemoryOperations operation)
        {
            // MainMCU has no case here and reaches default, which throws. AdapterRAM is read
            // directly from the port, not through an addressed packet.
            switch (operation)
            {
                case AdapterMemoryOperations.MainIntRAM:
                case AdapterMemoryOperations.MainIntROM:
                case AdapterMemoryOperations.MainExtRAM:
                case AdapterMemoryOperations.MainExtROM:
                case AdapterMemoryOperations.RFIntRAM:
                case AdapterMemoryOperations.RFIntROM:
                case AdapterMemoryOperations.RFExtRAM:
                case AdapterMemoryOperations.RFExtROM:
                    return Reading(addres, size, offset, operation.ToMemType());
                case AdapterMemoryOperations.AdapterRAM:
                    return ReadAdapterRAM(addres, size, offset);
                default:
                    throw new ArgumentOutOfRangeException("operation", operation, null);
            }
        }

        /// <summary>
        /// addres only labels the result. Port errors are logged and turned into null, so callers
        /// cannot tell an exception from a read that returned nothing.
        /// </summary>
        private BaseMessage ReadAdapterRAM(IAddres addres, int size, int offset)
        {
            try
            {
                var dataAdapter = port.ReadRAM(offset, size, 0);
                if (dataAdapter == null)
                {
                    return null;
                }

                return new BaseMessage
                {
                    Address = addres,
                    Data = dataAdapter,
                    Length = dataAdapter.Length
                };
            }
            catch (Exception ex)
            {
                Log.Error("ReadAdapterRAM", ex);
            }

            return null;
        }

        /// <summary>
        /// Отправляет данные в порт и читает ответ
        /// </summary>
        protected override byte[] ReadFromPort(byte[] array)
        {
            return port.ReadFromRS(array, 0);
        }

        /// <summary>
        /// Читает данные из порта
        /// </summary>
        protected override byte[] ReadFromPort()
        {
            return port.Read(0);
        }

        /// <summary>
        /// Чтение или запись данных браслета
        /// </summary>
        public override BaseMessage ReadWriteBrasletData(IAddres addres, int command, byte[] data, int size)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Заглушка
        /// </summary>
        public override bool OpeningCaseBEV()
        {
            // Always false; this adapter has no such opening.
            return false;
        }

        /// <summary>
        /// Установить делегат на поиск связанных устройств.
        /// </summary>
        public override void SetDelegate(FindDeviceDelegate findDelegate)
        {
            // Clearing the buffer drops frames that arrived before subscribing, so only new
            // announcements are reported. Each call adds the handler again, so calling it twice
            // invokes the handler twice per device.
            if (port == null)
            {
                return;
            }

            port.ClearBuff();
            
            OnFindDevice += findDelegate;
            
            stop = false;
            timer.Start();
        }

        /// <summary>
        /// Снять делегат на поиск связанных устройств.
        /// </summary>
        public override void DeleteDelegate(FindDeviceDelegate findDelegate)
        {
            if (port == null)
            {
                return;
            }

            // Taking lockObj waits for a poll in progress to finish. A tick already queued then
            // sees stop and returns.
            lock (lockObj)
            {
                stop = true;
                timer.Stop();
            }

            OnFindDevice -= findDelegate;
            
            // Clears every handler, not only findDelegate.
            OnFindDevice = null;
        }

        /// <summary>
        /// Guards against a tick that fires while the previous one is still in the handler.
        /// </summary>
        private volatile bool inTimer = false;

        private void timer_Elapsed(object sender, EventArgs e)
        {
            if (inTimer)
            {
                return; // Таймер был активирован первый раз, когда это событие все еще выполняется.
            }

            inTimer = true;
            try
            {
                lock (lockObj)
                {
                    // stop is set by DeleteDelegate and Dispose. Returning here leaves the timer
                    // stopped.
                    if (stop)
                    {
                        return;
                    }

                    // Stopping the timer during ReadNID means the next 500 ms interval counts from
                    // after this poll, not from its start.
                    timer.Stop();
                    try
                    {
                        byte[] announcement = port.ReadNID();
                        // Only 19-byte frames are parsed: bytes 5 to 10 are the Neuron ID and
                        // bytes 11 to 18 are the program ID.
                        if (announcement != null && announcement.Length == 19)
                        {
                            byte[] neuronId = new byte[6];
                            for (int i = 0; i < 6; i++)
                            {
                                neuronId[i] = announcement[i + 5];
                            }

                            byte[] programId = new byte[8];
                            for (int i = 0; i < 8; i++)
                            {
                                programId[i] = announcement[i + 11];
                            }

                            // For example, Neuron ID bytes 01 02 0A FF 00 10 give
                            // "01:02:0A:FF:00:10".
                            var deviceNid = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                                neuronId[0], neuronId[1], neuronId[2], neuronId[3], neuronId[4], neuronId[5]);

                            // Handlers run on the timer thread while lockObj is held. The empty
                            // catch below swallows their exceptions, along with those from
                            // ReadNID, so polling continues.
                            OnFindDevice(deviceNid, neuronId, programId);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Restarted only after the poll and the handlers finish, so polls never
                    // overlap through the timer.
                    timer.Start();
                }
            }
            finally
            {
                // Reset in finally so that an early return on stop does not block later ticks.
                inTimer = false;
            }
        }

        /// <summary>
        /// Подписка адаптера на все события
        /// </summary>
        public override bool Subscribe()
        {
            // No subscription work is done; it always reports success.
            return true;
        }

        /// <summary>
        /// Отписка от всех событий
        /// </summary>
        public override bool Unsubscribe()
        {
            return true;
        }

        /// <summary>
        /// Расширенная версия адаптера
        /// </summary>
        public override int GetVersion()
        {
            return version;
        }

        /// <summary>
        /// The argument is ignored and the result is always 1.
        /// </summary>
        public override int GetRevision(int revsion)
        {
            return 1;
        }
    }
}
