namespace BaseLonPackets
{
    #region

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading;
    using System.Timers;
    using BaseAdapter;
    using BaseAdapter.Crypto;
    using log4net;
    using BaseLonPackets.Packets;
    using BaseAdapter.Address;
    using BaseAdapter.Exceptions;
    using Core;
    using Localization;
    using Core.Adapters;


    #endregion

    public abstract class BaseLonAdapter : IAdapter, IDisposable
    {
        /// <summary>
        /// logger
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// flag to stop working
        /// </summary>
        protected volatile bool stop;

        /// <summary>
        /// timer that polls for service-pin announcements
        /// </summary>
        protected System.Timers.Timer timer;

        /// <summary>
        /// Gets and sets the current 8 byte security key
        /// </summary>
        protected virtual byte[] Key { get; set; }

        /// <summary>
        /// Gets and sets the current 32 byte security key
        /// </summary>
        protected virtual byte[] KeyS2 { get; set; }

        /// <summary>
        /// Gets and sets the current 6 byte security key
        /// </summary>
        protected virtual byte[] KeyLon { get; set; }

        /// <summary>
        /// Called when we want to change the encryption status
        /// </summary>
        /// <param name="address">Device address</param>
        /// <param name="newKey">new encryption key (local NULL parameter will turn off encryption)</param>
        /// <param name="setAutMode">Switch member to auth_1 or auth_0</param>
        /// <param name="reset">Reset</param>
        /// <returns>True if the encryption status has been changed</returns>
        public bool SwitchEncript(IAddres address, byte[] newKey, bool setAutMode, bool reset)
        {
            if (newKey != null)
            {
                // Encryption is switched off first, so the key and domain writes below go out in
                // plain form.
                StopEncrypt();
                if (setAutMode)
                {
                    // With auth mode, the device gets the derived 32-byte S2 key before the domain
                    // carries the new key; if it is refused, nothing else is changed.
                    var writeKeySavePacket = new BaseLonPackets.Packets.WriteKey(
                        address, KeyGenerator.CreateS2Key(newKey));
                    byte[] rep;
                    if (!SendQueryAndGetReply(writeKeySavePacket, out rep))
                        throw new ChangeEncryptionException(LocString.KeyToString("@+AdapterID6"), address);
                }

                var packet = new UpdateDomain(address, 0, address, newKey);
                byte[] reply;
                if (!SendQueryAndGetReply(packet, out reply))
                    throw new ChangeEncryptionException(LocString.KeyToString("@+AdapterID8"), address);
                // A pause of about 330 ms after the domain write, the same as UpdateDomain uses,
                // before the next request goes to the device.
                Thread.Sleep(330);

                // Auth is enabled only after the device holds the key, because the config write
                // needs that key.
                if (setAutMode) if (!SetAuthMode(address, true))
                        throw new ChangeEncryptionException(LocString.KeyToString("@+AdapterID4"), address);

                if (reset)
                {
                    var resetPacket = new Reset(address, false);
                    if (!SendQueryAndGetReply(resetPacket, out reply))
                        throw new ChangeEncryptionException(LocString.KeyToString("@+AdapterID12"), address);

                    // The key is attached to the address only after the reset, so the online check
                    // goes out encrypted.
                    address.SetCryptoKey(newKey);
                    if (!IsOnline(address))
                        throw new ChangeEncryptionException(LocString.KeyToString("@+AdapterID14"), address);
                }
            }
            else
            {
                // Switching off starts by aligning the adapter's domain and key with the address,
                // which still carries the old key.
                CheckDomain(address);
                if (setAutMode) if (!SetAuthMode(address, false))
                        throw new ChangeEncryptionException(LocString.KeyToString("@+AdapterID9"), address);

                if (reset)
                {
                    // The true flag on this reset differs from the enable path, which passes
                    // false.
                    var resetPacket = new Reset(address, true);
                    if (!SendQueryAndGetReply(resetPacket, out byte[] _))
                        throw new ChangeEncryptionException(LocString.KeyToString("@+AdapterID12"), address);

                    address.SetCryptoKey(null);
                    // StopEncrypt runs after the reset so that the reset command is still sent
                    // encrypted.
                    StopEncrypt();

                    if (!IsOnline(address))
                        throw new ChangeEncryptionException(LocString.KeyToString("@+AdapterID14"), address);
                }
            }

            return true;
        }

        

        /// <summary>
        /// Open device with transport address
        /// </summary>
        /// <param name="name">Name of device</param>
        /// <param name="addres">Device address</param>
        public abstract void OpenWithAddress(string name, IAddres addres, byte[] key);

        #region Implementation of IAdapter

        /// <summary>
        /// Unsubscribing to receive packets from the current device
        /// </summary>
        /// <returns>True if unsubscribed successfully</returns>
        public abstract bool Unsubscribe();

        /// <summary>
        /// Finds the current device to which the subscription is connected
        /// </summary>
        /// <param name="addres">Device Address</param>
        /// <returns>Address of the current device or null</returns>
        public virtual IAddres FindDevice(IAddres addres)
        {
            try
            {
                // Every device request first aligns the adapter domain and key with the target; a
                // failure there yields null or false, never an exception.
                CheckDomain(addres);
            }
            catch (UpdateDomainException)
            {
                return null;
            }

            IAddres result = null;
            BaseCommand packet = new RespondToQueryOnOff(addres, true, IsCryptoEnable);
            var packetData = packet.GetData();
            // Respond-to-query is switched on, the node is queried, and then it is switched off
            // again without retries whether or not the query got a reply.
            if (WriteToPort(packetData, defaultInterval))
            {
                var queryPacket = new QueryToSelected(addres, IsCryptoEnable);
                byte[] reply;
                if (SendQueryAndGetReply(queryPacket, out reply))
                {
                    result = queryPacket.GetReplyAddres(reply);
                }

                packet = new RespondToQueryOnOff(addres, false, IsCryptoEnable);
                packetData = packet.GetData();
                WriteToPortWithoutRepeat(packetData);
            }

            return result;
        }

        /// <summary>
        /// Receiving message
        /// </summary>
        /// <param name="address">Device address</param>
        /// <param name="size">Memory size</param>
        /// <param name="offset">Memory offset</param>
        /// <param name="memType">Memory type</param>
        protected virtual BaseMessage Reading(IAddres address, int size, int offset, MemType memType)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return null;
            }

            var packet = new Read(
                address, size, offset, memType, IsCryptoEnable);
            byte[] reply;
            if (SendQueryAndGetReply(packet, out reply))
            {
                return new Message(reply);
            }
            else return null;
        }

        /// <summary>
        /// Sets one or more bits in device memory
        /// </summary>
        /// <param name="address">Device address</param>
        /// <param name="offset">Memory offset</param>
        /// <param name="size">Memory size</param>
        /// <param name="mask">Bit mask</param>
        public virtual bool MemSet(IAddres address, int offset, short size, byte mask)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            var packet = new MemSet(address, offset, size, mask, IsCryptoEnable);
            byte[] reply;
            return SendQueryAndGetReply(packet, out reply);
        }

        /// <summary>
        /// Getting device configuration
        /// </summary>
        /// <param name="address">Device address</param>
        /// <returns>Device configuration</returns>
        public BaseMessage QueryConfigData(IAddres address)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return null;
            }

            var packet = new QueryConfigData(address, IsCryptoEnable);

            byte[] reply;
            if (SendQueryAndGetReply(packet, out reply))
            {
                return new Message(reply);
            }
            else return default(BaseMessage);
        }

        /// <summary>
        /// Setting node mode
        /// </summary>
        /// <param name="address">Device address</param>
        /// <param name="mode">0 — out of service, 1 — etching, 2 — erasing
        ///     <remarks>3 — constant completion (equivalent to "erase" for other devices), 4 — transfer</remarks>
        /// </param>
        /// <param name="state">0-Passive, 1-Active</param>
        /// <returns>True if successful</returns>
        public bool SetNodeMode(IAddres address, byte mode, byte state)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            var packet = new SetNodeMode(address, mode, state, IsCryptoEnable);

            // Only mode 3 waits for an acknowledged reply; every other mode, including unknown
            // values, is sent once with no answer expected.
            switch (mode)
            {
                case 0:
                case 1:
                case 2:
                case 4:
                    return WriteToPortWithoutRepeat(packet.GetData());
                case 3:
                    byte[] reply;
                    return SendQueryAndGetReply(packet, out reply);
                default:
                    return WriteToPortWithoutRepeat(packet.GetData());
            }
        }

        /// <summary>
        /// Checksum recalculation
        /// </summary>
        /// <param name="address">Device address</param>
        /// <returns>True if recalculation is complete</returns>
        public bool ChecksumRecalculate(IAddres address)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            var packet = new ChecksumRecalculate(address, 1);

            byte[] reply;
            return SendQueryAndGetReply(packet, out reply);
        }

        public bool IsBusy(int timeout)
        {
            return false;
        }


        #endregion


        /// <summary>
        /// Getting equipment (control adjuster) state
        /// </summary>
        /// <param name="address">Control adjuster address</param>
        /// <returns>Device status</returns>
        public BaseMessage QueryStatus(IAddres address)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return null;
            }

            var packet = new QueryStatus(address, IsCryptoEnable);

            byte[] reply;
            if (SendQueryAndGetReply(packet, out reply))
            {
                return new Message(reply);
            }
            else return default(BaseMessage);
        }

        /// <summary>
        /// Clearing the state of the device memory
        /// </summary>
        /// <param name="address">Device address</param>
        /// <returns>True if cleanup was successful</returns>
        public bool ClearStatus(IAddres address)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            var packet = new ClearStatus(address, IsCryptoEnable);
            byte[] reply;
            return SendQueryAndGetReply(packet, out reply);
        }

        /// <summary>
        /// Getting the adapter address
        /// </summary>
        /// <returns>Address of the adapter</returns>
        public virtual IAddres GetAdapterNid()
        {
            var packet = new ReadNid();

            // Up to four attempts, each followed by a random 500–1500 ms wait so that retries from
            // several adapters do not line up.
            for (var i = 0; i < 4; i++)
            {
                var reply = ReadFromPort(packet.GetData());

                if (packet.IsReply(reply))
                {
                    return PacketUtils.GetNidFromReplyData(reply);
                }
                Thread.Sleep(rnd.Next(defaultInterval, 1500));
            }

            return null;
        }

        /// <summary>
        /// Getting the address of the current device
        /// </summary>
        /// <returns>Device Address</returns> 
        public IAddres GetAddress()
        {
            return Addres;
        }

        /// <summary>
        /// Setting address (canceling subscription) to set the current address
        /// </summary>
        /// <param name="address"></param>
        public virtual void SetAddress(IAddres address)
        {
            if (!Addres.IsEqual(address))
            {
                if (!UpdateDomain(0, address)) throw new UpdateDomainException();
            }
        }

        /// <summary>
        /// Getting the address of the device to which the request is sent
        /// </summary>
        /// <param name="address">Device address</param>
        /// <returns>The address of the device to which the request is addressed</returns>
        public IAddres GetNid(IAddres address)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return null;
            }

            var packet = new ReadNid(address, IsCryptoEnable);

            byte[] reply;
            if (!SendQueryAndGetReply(packet, out reply))
            {
                return null;
            }

            return PacketUtils.GetNidFromLonReplyArray(reply);
        }

        /// <summary>
        /// Getting the adapter name
        /// </summary>
        /// <returns>port name</returns>
        public string GetInterfaceName()
        {
            return portName;
        }

        /// <summary>
        /// Getting the adapter statistics
        /// </summary>
        /// <returns>Adapter statistics or null</returns>
        public IRetrieveStatus GetStatistics()
        {
            var packet = new RetrieveStatus();
            var data = ReadFromPort(packet.GetData());
            // Keeps re-sending until a matching reply arrives; a null read ends the loop with
            // null.
            while (!packet.IsReply(data))
            {
                data = ReadFromPort(packet.GetData());

                if (data == null) return null;
            }

            var status = new RetrieveStatusStruct(data);
            // Once layer-2 received passes 60000 the adapter counters are cleared, presumably
            // before the 16-bit counter wraps; the status returned still holds the old values.
            if (status.Layer2Received > 60000)
            {
                var clearPacket = new ClearStatus();
                ReadFromPort(clearPacket.GetData());
            }

            return status;
        }

        /// <summary>
        /// Sending the wink command to the device
        /// </summary>
        /// <param name="address">Device address</param>
        public virtual void Wink(IAddres address)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return;
            }

            var packetData = new Wink(address, IsCryptoEnable).GetData();
            WriteToPortWithoutRepeat(packetData);
        }


        public abstract void Dispose();


        /// <summary>
        /// Getting the list of available devices
        /// </summary>
        public abstract List<string> EnumDevice();

        public abstract IntPtr GetHPort();

        /// <summary>
        /// Checks if port is currently open
        /// </summary>
        public abstract bool IsOpen();

        /// <summary>
        /// Opening the device with the transport address
        /// </summary>
        /// <param name="name">Device name</param>
        public abstract void Open(string name);

        /// <summary>
        /// Closing the device
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Get the package version
        /// </summary>
        /// <param name="revision">Package number</param>
        public abstract int GetRevision(int revision);

        /// <summary>
        /// Setting subscriber
        /// </summary>
        public abstract void SetDelegate(FindDeviceDelegate findDelegate);

        /// <summary>
        /// Sync with subscriber
        /// </summary>
        public abstract bool Subscribe();

        /// <summary>
        /// Delete subscriber
        /// </summary>
        public abstract void DeleteDelegate(FindDeviceDelegate findDelegate);

        /// <summary>
        /// Getting the adapter version
        /// </summary>
        public abstract int GetVersion();

        /// <summary>
        /// Resetting the current device
        /// </summary>
        /// <param name="addres">Device address</param>
        public abstract bool Reset(IAddres addres);

        /// <summary>
        /// Writing data to the device memory
        /// </summary>
        /// <param name="addres">Devive address</param>
        /// <param name="data">Data set</param>
        /// <param name="size">Memory Size</param>
        /// <param name="offset">Memory offset</param>
        /// <param name="operation">Memory typr</param>
        public abstract bool Write(IAddres addres, byte[] data, int size, int offset, AdapterMemoryOperations operation);

        /// <summary>
        /// Reading data from the device memory
        /// </summary>
        /// <param name="addres">Devive address</param>
        /// <param name="size">Memory Size</param>
        /// <param name="offset">Memory offset</param>
        /// <param name="operation">Memory typr</param>
        public abstract BaseMessage Read(IAddres addres, int size, int offset, AdapterMemoryOperations operation);


        public abstract BaseMessage SetCommand(IAddres addres, int command, byte[] data, int size);

        public abstract BaseMessage ReadWriteBrasletData(IAddres addres, int command, byte[] data, int size);

        public abstract bool OpeningCaseBEV();

        #region блок для работы на последовательном порту

        // Используемые адреса
        protected FindDeviceDelegate OnFindDevice { get; set; }

        // Port name
        protected string portName;

        // Interval
        protected const int defaultInterval = 500;

        protected readonly object lockObj = new object();

        protected readonly Random rnd = new Random((int)DateTime.Now.Ticks);

        // Encryption flag
        protected bool IsCryptoEnable;

        // Current node address
        protected virtual IAddres Addres { get; set; }

        protected abstract bool GetPortEncryptionMode();
        protected abstract bool WriteToPort(byte[] array, int timeOut);
        protected abstract bool WriteToPortWithoutRepeat(byte[] array);
        protected abstract byte[] ReadFromPort(byte[] array);
        protected abstract byte[] ReadFromPort();
        protected abstract bool SendQueryAndGetReply(BaseCommand command, out byte[] reply);
        protected abstract bool IsOnline(IAddres address);
        protected abstract bool CheckAdapterType(byte[] array);
        public abstract AdapterTypesEnum GetAdapterType();

        /// <summary>
        /// Adapter description
        /// </summary>
        public abstract AdapterDescription Description { get; }
        #endregion

        /// <summary>
        /// Checks if the current device supports LON transport
        /// </summary>
        /// <returns>True if the device supports LON transport</returns>
        public virtual bool HasLon()
        {
            return true;
        }

        /// <summary>
        /// Checks for NID support by current device
        /// </summary>
        /// <returns>True if the device supports NID requests</returns>
        public virtual bool HasNid()
        {
            return true;
        }

        #region Implementation of ICryptoAdapter

        /// <summary>
        /// Domain Switch Request
        /// </summary>
        /// <param name="index">Domain Switch Request Index</param>
        /// <returns>Device Address without Key</returns>
        public IAddres QueryDomain(IAddres address, int index)
        {
            try
            {
                CheckDomain(address);
            }
            catch (UpdateDomainException)
            {
                return null;
            }

            var packet = new QueryDomain(address, (byte)index, IsCryptoEnable);

            byte[] reply;
            if (!SendQueryAndGetReply(packet, out reply)) return null;

            return packet.GetOutParam(reply);
        }

        public bool UpdateDomain(IAddres destinationAddress, IAddres newAddress)
        {
            try
            {
                CheckDomain(destinationAddress);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
            // Domain 0 gets the new address, then domain 1 is filled with an all-0xFF placeholder
            // of length 255 and node 126.
            var ret = UpdateDomain(destinationAddress, 0, newAddress);
            Thread.Sleep(330);
            if (ret)
            {
                var addr = new byte[6];
                for (var i = 0; i < 6; i++) addr[i] = 0xff;
                IAddres emptyAddr = new ComAddress(addr, 0xff, 126);

                ret = UpdateDomain(destinationAddress, 1, emptyAddr);

                Thread.Sleep(330);
            }

            return ret;
        }



        /// <summary>
        /// Update device address
        /// </summary>
        /// <param name="destinationAddress">Device address</param>
        /// <param name="isKsg">Device Switch Mode</param>
        /// <returns>True if the update is successful</returns>
        public virtual bool UpdateAddress(IAddres destinationAddress, bool isKsg)
        {
            try
            {
                CheckDomain(destinationAddress);
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            // One acknowledged update is sent for each of indexes 0–3 with 150 ms between them;
            // the first failure stops the loop and returns false.
            for (byte index = 0; index < 4; index++)
            {
                BaseCommand packet = new UpdateAddress(destinationAddress, index, isKsg, IsCryptoEnable);
                byte[] reply;
                if (!SendQueryAndGetReply(packet, out reply)) return false;
                Thread.Sleep(150);
            }

            return true;
        }


        /// <summary>
        /// Update device address
        /// </summary>
        /// <param name="destinationAddress">Device address</param>
        /// <param name="index">Device index for address update</param>
        /// <param name="address">New address to set</param>
        /// <returns>True if the update is successful</returns>
        public virtual bool UpdateAddressByIndex(IAddres destinationAddress, int index, int address)
        {
            try
            {
                CheckDomain(destinationAddress);
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            BaseCommand packet = new UpdateAddress(destinationAddress, (byte)index, (byte)address, IsCryptoEnable);

            byte[] reply;
            return SendQueryAndGetReply(packet, out reply);
        }

        /// <summary>
        /// Retire from the domain
        /// </summary>
        /// <param name="destinationAddress">Device address to be removed from the domain</param>
        public virtual bool LeaveDomain(IAddres destinationAddress)
        {
            try
            {
                CheckDomain(destinationAddress);
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            BaseCommand packet = new LeaveDomain(destinationAddress,0, IsCryptoEnable);
            byte[] reply;
            // The reply is ignored, so this returns true whenever the domain check passes.
            SendQueryAndGetReply(packet, out reply);

            Thread.Sleep(300);

            return true;
        }

        #endregion

        #region Implementation of ILonTcpIpAdapter

            /// <summary>
            /// Getting the address of the current adapter
            /// </summary>
            /// <param name="index">Adapter domain index</param>
            /// <returns>Adapter address at the specified domain index</returns>
            public IAddres QueryDomain(int index)
            {
                var packet = new QueryDomain((byte)index);
                var packetData = packet.GetData();
                var data = ReadFromPort(packetData);
                while ((data != null) && !packet.IsReply(data))
                {
                    data = ReadFromPort();

                    if (data == null) return null;
                }

                var address = packet.GetOutParam(data);

                // No domain / address for domain
                if ((address == null) || (address.Key == null))
                {
                    return null;
                }

                var readKeyPacket = new ReadKey();
                data = ReadFromPort(readKeyPacket.GetData());

                if (data == null || !readKeyPacket.IsReply(data)) return null;

                KeyS2 = new byte[32];
                KeyLon = new byte[6];

                // The raw ReadKey reply is copied from offset 0, so it must hold at least 32
                // bytes.
                Array.Copy(data, KeyS2, KeyS2.Length);
                Array.Copy(address.Key, KeyLon, KeyLon.Length);

                return address;
            }

            private bool UpdateDomain(IAddres destinationAddress, int index, IAddres newAddress)
            {
                // The current LON key goes with the update only while encryption is on.
                var packet = new UpdateDomain(destinationAddress, (byte)index, newAddress, IsCryptoEnable ? KeyLon : null);
                log.Debug($"The {destinationAddress} address of the {index} domain table has been changed to {newAddress}");
                byte[] reply;
                return SendQueryAndGetReply(packet, out reply);
            }

            public bool UpdateDomain(int index, IAddres newAddress)
            {
                log.Debug($"new UpdateDomain index {index} address {newAddress}");
                var packetData = new UpdateDomain((byte)index, newAddress, newAddress.GetCryptoKey()).GetData();
                log.Debug($"WriteToPort {packetData}");
                if (!WriteToPort(packetData, defaultInterval)) return false;

                Thread.Sleep(defaultInterval);

                // A keyless address resets KeyLon to all 0xFF; KeyLon must already be allocated
                // and six bytes long.
                if (newAddress.GetCryptoKey() == null)
                {
                    for (int i = 0; i < KeyLon.Length; i++)
                        KeyLon[i] = 255;
                }
                else
                {
                    System.Array.Copy(newAddress.GetCryptoKey(), KeyLon, 6);
                }
                log.Debug($"SetAdapterAddress {newAddress}");
                // The adapter copy is made only after the write has succeeded, so Addres is
                // changed only on success.
                SetAdapterAddress(newAddress);

                

                return true;
            }

            protected void SetAdapterAddress(byte[] domain, int len, int subnet, int node)
            {
                Addres = new ComAddress(domain, (byte)len, (byte)subnet, (byte)node);

            }

            protected void SetAdapterAddress(IAddres address)
            {
                Addres = new ComAddress(address.DomenID, (byte)address.DomenLenght, address.SegmentAddres, address.NodeAddres);
                Addres.SetCryptoKey(address.GetCryptoKey());

            }

            /// <summary>
        /// Check if the requested address domain and encryption keys match the established ones
        /// </summary>
        /// <param name="address">Device address</param>
        protected bool CheckDomain(IAddres address)
        {
            var isChange = true;

            var currentAddres = Addres;
            var newAddres = address;
            if ((currentAddres == null) || (newAddres == null)) throw new UpdateDomainException();

            // Mutates the caller's address in place: its domain is collapsed to a single byte
            // taken from ShortDomenAddres, so the comparison below is always against a one-byte
            // domain.
            newAddres.DomenID[0] = newAddres.ShortDomenAddres;
            newAddres.DomenLenght = 1;
            var domain = currentAddres.DomenID;
            var newDomain = newAddres.DomenID;

            if (currentAddres.DomenLenght != newAddres.DomenLenght)
            {
                isChange = false;
            }
            else
            {
                // All six domain bytes are compared even though the length was just forced to 1,
                // so both DomenID arrays must hold at least six bytes.
                for (int i = 0; i < 6; i++)
                {
                    if (domain[i] != newDomain[i])
                    {
                        isChange = false;
                        break;
                    }
                }
                if (!IsEqualKey(address.GetCryptoKey()))
                {
                    isChange = false;
                }

                // A matching domain still counts as a change when the adapter flag, the port mode
                // and the presence of a key on the address do not all agree.
                if  (((IsCryptoEnable != GetPortEncryptionMode()) || // If the adapter's encryption value is different from the port encryption 
                     (IsCryptoEnable != (address.GetCryptoKey() != null))))
                {
                    isChange = false;
                }
            }

            if (!isChange)
            {
                // Key and crypto mode are brought in line before the domain is rewritten, so the
                // UpdateDomain below goes out with the key it is meant to carry.
                CheckEncryption(address.GetCryptoKey());
           
                // Only the domain and key change; the adapter keeps its own subnet and node.
                var newNetAddress = new ComAddress(newDomain, 1, currentAddres.SegmentAddres, currentAddres.NodeAddres);
                newNetAddress.SetCryptoKey(address.GetCryptoKey());

                if (!UpdateDomain(0, newNetAddress))
                {
                    throw new UpdateDomainException();
                }
            }

            // True means nothing had to be rewritten; false means the adapter domain was switched
            // to match the address.
            return isChange;
        }

        /// <summary>
        /// Compares byte arrays
        /// </summary>
        /// <param name="a1">First array</param>
        /// <param name="a2">Second array</param>
        protected static bool ArraysEqual(Array a1, Array a2)
        {
            if (ReferenceEquals(a1, a2)) return true;
            if (a1 == null || a2 == null) return false;
            if (a1.Length != a2.Length) return false;
            var o1 = (IList)a1;
            var o2 = (IList)a2;
            for (var i = 0; i < a1.Length; i++)
            {
                if (!Equals(o1[i], o2[i])) return false;
            }

            return true;
        }

        /// <summary>
        /// Compare 8 bytes
        /// </summary>
        private bool IsEqualKey(byte[] newKey)
        {
            // check key for nulls
            if (newKey == null)
            {
                // With no new key the stored state counts as equal only when Key is null and every
                // KeyLon byte is 0xFF, the pattern SetKey and UpdateDomain write on clearing.
                if (Key != null)
                    return false;

                foreach (var t in KeyLon)
                {
                    if (t != 0xff) return false;
                }

                return true;
            }

            // The first six bytes of the key are the LON key and the whole key feeds the 32-byte
            // S2 key; both must match, so newKey needs at least six bytes.
            var lonKey = new byte[6];
            Array.Copy(newKey, lonKey, 6);
            for (var i = 0; i < lonKey.Length; i++)
            {
                if (lonKey[i] != KeyLon[i]) return false;
            }

            var s2Key = new byte[32];
            Array.Copy(KeyGenerator.CreateS2Key(newKey), s2Key, 32);
            for (var i = 0; i < s2Key.Length; i++)
            {
                if ((KeyS2 == null) || (s2Key[i] != KeyS2[i])) return false;
            }

            return true;
        }

        /// <summary>
        /// Getting the device encryption mode
        /// </summary>
        /// <returns>True if encryption is on</returns>
        public bool GetCryptoMode()
        {
            var packet = new QueryConfigData();
            var packetData = packet.GetData();
            var data = ReadFromPort(packetData);
            while ((data == null || !packet.IsReply(data)))
            {
                data = ReadFromPort();

                if (data == null) return false;
            }

            // Byte 24, bit 0x08 of the configuration reply is the authentication bit that
            // SetAdapterMode and SetAuthMode toggle; crypto counts as on only if the port is in
            // encryption mode as well.
            if (((data[24] & 0x08) > 0) && GetPortEncryptionMode())
            {
                IsCryptoEnable = true;
                return true;
            }

            // This query also overwrites IsCryptoEnable as a side effect, so every caller
            // refreshes the cached flag.
            IsCryptoEnable = false;
            return false;
        }

        /// <summary>
        /// Checks for the encryption key in the device
        /// </summary>
        /// <param name="newKey">Key that needs to be installed</param>
        /// <returns>True if key is installed</returns>
        public bool CheckEncryption(byte[] newKey)
        {
            // проверки и смены ключа
            if (!IsEqualKey(newKey))
            {
                // The key is written before the mode is switched, so when encryption starts the
                // adapter already holds the new key; a key it does not take stops the switch.
                if (!SetKey(newKey))
                    throw new ChangeEncryptionException();
            }

            // проверки и смены крипто-режима
            if (GetCryptoMode() != (newKey != null))
            {
                // запись авторежима
                if (newKey != null)
                {
                    StartEncrypt();
                }
                else
                {
                    StopEncrypt();
                }
            }

            return true;
        }


        /// <summary>
        /// Setting device encryption mode
        /// </summary>
        private void StartEncrypt()
        {
            // already worked
            if (GetCryptoMode())
                return;

            // Throws rather than returning false, so a failed switch aborts CheckDomain and the
            // operation that called it.
            if (!SetAdapterMode(true))
            {
                throw new ChangeEncryptionException();
            }
        }

        /// <summary>
        /// Shutdown Device Encryption Mode
        /// </summary>
        /// <returns>True if done</returns>
        protected bool StopEncrypt()
        {
            // Already off counts as success without touching the port.
            if (!GetCryptoMode())
                return true;

            if (!SetAdapterMode(false))
            {
                throw new ChangeEncryptionException(LocString.KeyToString("@+AdapterID13")); 
            }

            return true;
        }

        private bool SetAuthMode(IAddres address, bool mode)
        {
            // The query goes out encrypted only when auth is being turned off, because in that
            // case the device is still authenticating.
            var queryConfig = new QueryConfigData(address, 24, !mode);
            byte[] reply;
            if (!SendQueryAndGetReply(queryConfig, out reply)) return false;

            var data = queryConfig.GetReplyData(reply);
            //Аутентификация
            if (mode)
            {
                // 0x08 sets the authentication bit; 0b11110111 clears just that bit and leaves the
                // other config bits alone.
                data[0] |= 0x08;
            }
            else
            {
                data[0] &= 0b11110111;
            }

            // Written back at the same offset 24 with the same encryption rule as the read.
            var writePacket = new WriteConfigData(address, 24, data, !mode);
            return SendQueryAndGetReply(writePacket, out reply);
        }

        #endregion

        private bool SetAdapterMode(bool mode)
        {
            var queryData = new QueryConfigData();
            var packetData = queryData.GetData();
            var data = ReadFromPort(packetData);
            while ((data == null || !queryData.IsReply(data)))
            {
                data = ReadFromPort();

                if (data == null) return false;
            }

            //Аутентификация
            if (mode)
            {
                // Same bit 0x08 at byte 24 as GetCryptoMode reads, but here the offset is into the
                // full raw reply.
                data[24] |= 0x08;
            }
            else
            {
                data[24] &= 0b11110111;
            }

            //Write
            packetData = (new WriteConfigData(data, !mode)).GetData();
            if (!WriteToPort(packetData, defaultInterval))
                return false;

            // The new config only takes effect after a reset; the reset is tried up to four times,
            // 300 ms each, and after the fourth failure the method returns false.
            packetData = new Reset().GetData();

            for (var i = 0; i <= 4; i++)
            {
                if (i == 4) return false;
                if (WriteToPort(packetData, 300))
                    break;
            }

            // The flag is updated only once the reset has been accepted, so on any failure it
            // keeps its old value.
            IsCryptoEnable = mode;

            return true;
        }

        /// <summary>
        /// Setting the encryption key
        /// </summary>
        protected bool SetKey(byte[] newKey)
        {
            // Clearing sets Key to null and KeyLon to all 0xFF, which is the state IsEqualKey
            // treats as no key.
            if (newKey == null)
            {
                Key = null;
                for (int i = 0; i < KeyLon.Length; i++)
                    KeyLon[i] = 255;
                return true;
            }

            byte[] s2Key = KeyGenerator.CreateS2Key(newKey);
           
            // The S2 key is written only when it differs, and it is then read back and compared to
            // confirm the adapter stored it.
            if (!ArraysEqual(s2Key, KeyS2))
            {
                // Запись s2Key
                var writeKeyPacket = new WriteKey(s2Key);
                if (!WriteToPort(writeKeyPacket.GetData(), defaultInterval))
                    return false;

                var readKeyPacket = new ReadKey();
                var data = ReadFromPort(readKeyPacket.GetData());
                if (!ArraysEqual(s2Key, data)) return false;
            }

            Key = new byte[8];
            // Copies newKey.Length bytes into an 8-byte array, so keys longer than eight bytes
            // throw.
            Array.Copy(newKey, Key, newKey.Length);
            // KeyLon must already exist; it is filled in place rather than allocated here.
            Array.Copy(newKey, KeyLon, KeyLon.Length);

            KeyS2 = new byte[32];
            Array.Copy(s2Key, KeyS2, KeyS2.Length);
            return true;
        }

        public static bool IsEqualAddress(IAddres param, IAddres address)
        {
            var domain = param.DomenID;
            var domainLen = (byte)param.DomenLenght;
            var subnet = param.SegmentAddres;
            var node = param.NodeAddres;
            // Only the first domain byte is compared, in line with the one-byte domains that
            // CheckDomain sets up.
            if ((domain[0] != address.DomenID[0]) ||
                domainLen != address.DomenLenght || subnet != address.SegmentAddres ||
                node != address.NodeAddres)
                return false;
            return true;
        }

    }
}
