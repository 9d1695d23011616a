/*
 * Wraps an OpenLDV network interface as the program's LON adapter. NiDispatch sorts incoming
 * packets by their header bits and hands device-management requests to per-command handlers. The
 * IAdapter methods send reads, writes and management commands to remote devices through an
 * OpenLDVtools helper. Open or OpenWithAddress must run first, because they create that helper,
 * read the adapter's own domain entry at index 0 and record the adapter address. The calls share
 * state: the adapter address, the 6-byte domain key keyLON reused by domain-table writes, the full
 * key with its derived 32-byte keyS2, and the isCryptoEnable flag passed to most remote calls.
 * Most remote calls first run CheckDomain and turn an UpdateDomainException into false or null.
 */
namespace Telvanor.WraperOpenLDV
{
    using System;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Timers;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Threading;

    using Core;
    using Core.Adapters;
    using ldv;

    using BaseAdapter.Crypto;
    using BaseAdapter.Exceptions;

    public partial class LonAdapter : OpenLDVni, IAdapter
    {
        #region Поля

        private bool m_bOffline;

        /// <summary>
        /// The adapter's own network address, set by Open, OpenWithAddress, SetAdapterAddres and
        /// the private UpdateDomain; GetAddress builds its copies from it, so GetAddress fails on
        /// null if none of these ran yet.
        /// </summary>
        private IAddres addres;
        /// <summary>
        /// Name passed to Open or OpenWithAddress; GetInterfaceName and Description return it, and
        /// it stays null until one of them runs.
        /// </summary>
        private string portName;
        /// <summary>
        /// Helper created once the interface opens; the remote reads, writes and domain calls below
        /// all go through it, so they need Open or OpenWithAddress to have succeeded first.
        /// </summary>
        private OpenLDVtools oTool;
        /// <summary>
        /// Local flag only: SetAdapterMode changes it without contacting any device, and it is
        /// passed as the crypto argument to most oTool calls.
        /// </summary>
        private bool isCryptoEnable;

        /// <summary>
        /// Multicast delegate; SetDelegate and DeleteDelegate add and remove handlers with
        /// Delegate.Combine and Delegate.Remove.
        /// </summary>
        public FindDeviceDelegate OnFindDevice;

        /// <summary>
        /// Full copy of the last key given to SetKey, or null after SetKey(null); IsEqualKey treats
        /// null here as part of the "no key" state.
        /// </summary>
        private byte[] key;
        /// <summary>
        /// First 6 bytes of the current key, passed as the key argument of the domain-table writes;
        /// filled with 0xFF when there is no key. QueryDomain(int) replaces it with a fresh 6-byte
        /// array.
        /// </summary>
        private byte[] keyLON;

        #endregion

        #region Константы

        /// <summary>
        /// Fixed value returned by GetVersion.
        /// </summary>
        private const int LDV_CUSTOM_VER = 255;

        #endregion

        #region Функции

        /// <summary>
        /// The U1 attributes here and below marshal bool as a single byte across the native
        /// boundary. StartEncrypt only sets the local crypto flag and returns true at once when the
        /// flag is already on.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool StartEncrypt()
        {
            if (GetCryptoMode())
                return true;

            // Добавлять ключ через адаптер не нужно.
            return SetAdapterMode(true);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool StopEncrypt()
        {
            // Nothing to do when the flag is already off; otherwise the flag is cleared and true
            // is returned.
            if (!GetCryptoMode())
                return true;

            return SetAdapterMode(false);
        }

        /// <summary>
        /// Stores a new key in three forms: a full copy in key, its first 6 bytes in keyLON and the
        /// 32-byte S2 key in keyS2. Null clears key and fills keyLON with 0xFF. It always returns
        /// true and contacts no device.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool SetKey(byte[] newKey)
        {
            if (newKey == null)
            {
                key = null;

                // 0xFF in every byte is the marker IsEqualKey checks for "no key".
                for (int i = 0; i < keyLON.Length; ++i)
                    keyLON[i] = 0xFF;

                return true;
            }

            // Copying instead of keeping newKey keeps later changes to the caller's array out of
            // the stored key.
            key = new byte[newKey.Length];
            Array.Copy(newKey, key, newKey.Length);
            // Array.Copy throws ArgumentException when the key is shorter than 6 bytes, so callers
            // must pass at least 6.
            Array.Copy(key, keyLON, 6);

            byte[] tempKey = new byte[32];
            // keyS2 receives the array reference before it is filled, so the copy on the next line
            // lands in keyS2 as well; the derived key must be at least 32 bytes long.
            keyS2 = tempKey;
            Array.Copy(KeyGenerator.CreateS2Key(key), tempKey, 32);

            return true;
        }

        /// <summary>
        /// Rewrites two domain entries on the remote device, both with the current keyLON. Entry 0
        /// gets newAddres. Entry 1 gets a fixed address with a 6-byte all-0xFF domain, subnet 0xFF
        /// and node 126. Entry 1 is written only after entry 0 succeeded, and a CheckDomain failure
        /// returns false before anything is sent.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool UpdateDomain(IAddres destinationAddres, IAddres newAddres)
        {
            try
            {
                CheckDomain(destinationAddres);
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            // Сначала настраиваем на своем адаптере неправильные адреса
            // Кроме ключа.
            bool resultBool = oTool.UpdateDomain(destinationAddres, 0, newAddres, keyLON);

            if (!resultBool)
                return false;

            byte[] domainId = new byte[6];

            for (int i = 0; i < 6; ++i)
                domainId[i] = 0xFF;

            IAddres ksgnetvork = new LonAddress(domainId, 6, 0xFF, 126);

            resultBool = oTool.UpdateDomain(destinationAddres, 1, ksgnetvork, keyLON);

            return resultBool;
        }

        /// <summary>
        /// Writes entry index of the adapter's own domain table with the address's own key. After a
        /// 500 ms pause it updates keyLON to match that key and stores the address as the adapter
        /// address. A failed write returns false and leaves keyLON and the stored address
        /// unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool UpdateDomain(int index, IAddres addres)
        {
            bool result = oTool.UpdateDomain((uint)index, addres, addres.GetCryptoKey());

            if (!result)
                return false;

            // Если надо перенести этот ключ при смене домена.
            System.Threading.Thread.Sleep(500);

            // Значит надо перенести ключ.
            if (addres.GetCryptoKey() == null)
            {
                // With no key the 0xFF fill restores the "no key" marker; otherwise only the key's
                // first 6 bytes are kept, so that key must be at least 6 bytes long.
                for (int i = 0; i < keyLON.Length; ++i)
                    keyLON[i] = 0xFF;
            }
            else
                Array.Copy(addres.GetCryptoKey(), keyLON, 6);

            // Storing the short-domain copy keeps GetAddress and SetAddress in step with the entry
            // just written.
            SetAdapterAddres(addres);
            return true;
        }

        /// <summary>
        /// Writes entry index on the remote device destinationAddres, always with the adapter's
        /// current keyLON rather than a key carried by newAddres.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool UpdateDomain(IAddres destinationAddres, int index, IAddres newAddres)
        {
            return oTool.UpdateDomain(destinationAddres, (uint)index, newAddres, keyLON);
        }

        /// <summary>
        /// Wraps an existing OpenLDVapi; the interface is not opened until Open or OpenWithAddress
        /// runs.
        /// </summary>
        public LonAdapter(OpenLDVapi oLdv)
            : base(oLdv)
        {
            m_bOffline = false;
        }

        /// <summary>
        /// Creates its own OpenLDVapi instance for the base class.
        /// </summary>
        public LonAdapter(string urlService)
            : base(new OpenLDVapi())
        {
        }

        /// <summary>
        /// Unlike Close, calls NiClose without checking IsOpen first; Dispose calls it when
        /// disposing.
        /// </summary>
        private void ReleaseAdapter()
        {
            // Закроем сначала наш адаптер, чтобы у других адаптеров (в том числе java) не было путаницы
            NiClose();

            if (oTool != null)
                oTool.Dispose();
        }

        public void SetAddres(IAddres addr)
        {
            addres = addr;
        }

        /// <summary>
        /// Keeps only the short domain byte, subnet and node of the given address plus its key, so
        /// the stored address uses the three-part LonAddress form.
        /// </summary>
        private void SetAdapterAddres(IAddres addres)
        {
            // Такой адрес нам не подходит, будем исходить из того что у нас короткий домен
            this.addres = new LonAddress(addres.ShortDomenAddres, addres.SegmentAddres, addres.NodeAddres);
            this.addres.SetCryptoKey(addres.GetCryptoKey());
        }

        /// <summary>
        /// A zero length is ignored and leaves the previous address in place; otherwise the address
        /// is built from all given parts, including the key.
        /// </summary>
        public void SetAdapterAddres(byte[] domain, byte len, byte subnet, byte node, byte[] key)
        {
            if (len != 0)
            {
                addres = new LonAddress(domain, len, subnet, node);
                addres.SetCryptoKey(key);
            }
        }

        /// <summary>
        /// Handles one incoming packet from the native layer and returns whether it was consumed.
        /// It reads byte 0 for the packet type, byte 2 for the request bits and tag, byte 3 for the
        /// address mode and byte 16 for the command code. The message at offset 16 is passed to the
        /// handler as an ExplicitMsg. Unacknowledged requests, lost-buffer notices and multicast or
        /// frequency-addressed packets return true without handling; commands with no handler and
        /// unknown codes return false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool NiDispatch(ExpAppBuffer* pMsgIn)
        {
            bool bResult = false;

            // tag - первые 4 бита
            sbyte tag;

            // Request
            bool isRequest;

            // Тогр пакета
            byte iPackType;
            byte addressMode;
            byte ActionCode;

            // Выделим заголовок пакета от корела
            byte bNIDMsgHdr = *(((byte*)pMsgIn) + 2);

            // Bits 5 and 6 of the header byte must both be set to count as a request; a
            // value with only one of them set is not treated as one.
            isRequest = ((bNIDMsgHdr & 0x60) == 0x60);
            // The tag is the low nibble of the header byte, so it is always in the range 0..15.
            tag = (sbyte)(bNIDMsgHdr & 0x0F);

            // Тип пакета
            iPackType = (byte)(((byte*)pMsgIn)[0] & 0x0F);

            // The type is the low nibble of byte 0, so it ranges 0..15; both types tested here
            // return true without further work.
            if (iPackType == LDVPackType.LDVPackTypeUnackReq)
                bResult = true; // Этот пакет можно не обрабатывать сразу можем перейти к следующему
            else if (iPackType == LDVPackType.LDVPackTypeApplBufLost)
                bResult = true; // Этот пакет можно не обрабатывать сразу можем перейти к следующему
            else
            {
                // Односторонний пакет(в базу не будем класть)
                addressMode = (byte)((byte)(((byte*)pMsgIn)[3] & 0x30) >> 4);

                // The mode is bits 4 and 5 of byte 3 shifted down, so it is 0..3; for example 0x25
                // gives 0x20 >> 4 = 2.
                if (addressMode == LDVAddressModeType.LDVAdrmMulticlist)
                    bResult = true;
                else if (addressMode == LDVAddressModeType.LDVAdrmFrequence)
                    bResult = true;
                else
                {
                    // Команда обработки LON - пакетов 0...0x7F
                    ActionCode = ((byte*)pMsgIn)[16];

                    // Masking with 0xFF keeps the value in 0..255 after the byte is widened to
                    // int. Cases that only break leave bResult false, so those packets are
                    // reported as not handled.
                    switch (ActionCode & 0xFF)
                    {
                        case LonFunctionCode.QUERY_NV_CONFIG:
                            bResult = HandleQueryNvConfig(isRequest, tag, ((ExplicitMsg*)(((byte*)pMsgIn) + 16)));
                            break;

                        case LonFunctionCode.QUERY_BINDING:
                        case LonFunctionCode.QUERY_ID_STRING:
                        case LonFunctionCode.QUERY_SET_ADDRESS:
                            break;

                        case LonFunctionCode.UPDATE_NV_CONFIG:
                            bResult = HandleUpdateNvConfig(isRequest, tag, ((ExplicitMsg*)(((byte*)pMsgIn) + 16)));
                            break;

                        case LonFunctionCode.SET_NODE_MODE:
                            bResult = HandleSetNodeMode(isRequest, tag, ((ExplicitMsg*)(((byte*)pMsgIn) + 16)));
                            break;

                        case LonFunctionCode.READ_MEMORY:
                        case LonFunctionCode.WRITE_MEMORY:
                        case LonFunctionCode.CHECKSUM_RECALCULATE:
                            break;

                        case LonFunctionCode.WINK:
                            bResult = HandleWink(isRequest, tag, ((ExplicitMsg*)(((byte*)pMsgIn) + 16)));
                            break;

                        case LonFunctionCode.READ_SI:
                        case LonFunctionCode.RECALC_SI:
                            break;

                        case LonFunctionCode.QUERY_SI:
                            bResult = HandleQuerySI(isRequest, tag, ((ExplicitMsg*)(((byte*)pMsgIn) + 16)));
                            break;

                        // Если пришел пакет на Service-Pin.
                        case LonFunctionCode.QUERY_SERVICE_PIN:
                            // Service-pin packets go to a handler that gets only the message,
                            // without the request flag or tag.
                            bResult = HandleServicePin(((ExplicitMsg*)(((byte*)pMsgIn) + 16)));
                            break;

                        default:
                            break;
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// The tag nibble and other bits are kept; for example 0x6F becomes 0x0F.
        /// </summary>
        protected sbyte MakeFailure(sbyte Request)
        {
            // Очистим 5-й и 6-й (.. с нуля) биты
            return (sbyte)(Request & ~0x60);
        }

        /// <summary>
        /// Clears bit 6 and sets bit 5, keeping the other bits; 0x4F and 0x6F both become 0x2F.
        /// </summary>
        protected sbyte MakeSuccess(sbyte Request)
        {
            return (sbyte)((Request & ~0x40) | 0x20);
        }

        /// <summary>
        /// Reads entry index from the remote device's domain table with the current crypto flag; a
        /// CheckDomain failure returns null.
        /// </summary>
        public virtual IAddres QueryDomain(IAddres addres, int index)
        {
            try
            {
                CheckDomain(addres);
            }
            catch (UpdateDomainException)
            {
                return null;
            }

            return oTool.QueryDomain(addres, index, isCryptoEnable);
        }

        /// <summary>
        /// Reads the adapter's own entry without crypto and accepts it only when it carries a key,
        /// whose first 6 bytes replace keyLON in a fresh array. An entry without a key returns null
        /// just as a failed read does, which makes Open and OpenWithAddress close and throw
        /// QueryDomainException.
        /// </summary>
        private OutParam QueryDomain(int index)
        {
            OutParam domainEntry = oTool.QueryDomain(index, false);

            if (domainEntry != null)
            {
                // Если ключ есть, то домен не короткий, полюбому
                if (domainEntry.GetKey() != null)
                {
                    keyLON = new byte[6];
                    Array.Copy(domainEntry.GetKey(), keyLON, 6);

                    return domainEntry;
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the stored key only when IsEqualKey finds a difference. It then sets the local
        /// crypto flag on for a non-null key and off for null, and always returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CheckEncryption(byte[] key)
        {
            // Поменяем ключ чтобы проверить версию.
            if (!IsEqualKey(key))
                SetKey(key);

            byte encrypt = (byte)(key == null ? 0 : 1);

            SetAdapterMode(encrypt > 0); 

            return true;
        }

        /// <summary>
        /// For null, it needs the key field to be null and keyLON to be all 0xFF. Otherwise the
        /// first 6 bytes must match keyLON and the 32-byte S2 key derived from key must match
        /// keyS2; a null keyS2 gives false. Bytes past the sixth take part only through the derived
        /// S2 key.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsEqualKey(byte[] key)
        {
            if (key == null)
            {
                // Если ключ = null. то здесь ключ должен БЫТЬ (!!!) = null тоже
                if (this.key != null)
                    return false;

                for (int i = 0; i < keyLON.Length; ++i)
                    if (keyLON[i] != 0xFF)
                        return false;
            }
            else
            {
                byte[] initKeyLON = new byte[6];
                // Array.Copy throws when key is shorter than 6 bytes.
                Array.Copy(key, initKeyLON, 6);

                for (int i = 0; i < initKeyLON.Length; ++i)
                    if (initKeyLON[i] != keyLON[i])
                        return false;

                if (keyS2 == null)
                    return false;

                byte[] initKeyS2 = new byte[32];
                Array.Copy(KeyGenerator.CreateS2Key(key), initKeyS2, 32);

                for (int i = 0; i < initKeyS2.Length; ++i)
                    if (initKeyS2[i] != keyS2[i])
                        return false;
            }

            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool GetCryptoMode()
        {
            return isCryptoEnable;
        }

        /// <summary>
        /// Only sets the local flag; no device is contacted and the result is always true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool SetAdapterMode([MarshalAs(UnmanagedType.U1)] bool mode)
        {
            isCryptoEnable = mode;
            return true;
        }

        /// <summary>
        /// Reads the device's CONFIG_CONTROL1 bytes, sets or clears the authentication bit in the
        /// first byte and writes them back. When disabling, both the read and the write pass true
        /// as the secure argument; when enabling, both pass false. A failed read returns false
        /// without writing.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool SetAutMode(IAddres addres, [MarshalAs(UnmanagedType.U1)] bool mode)
        {
            byte sendCryptoKey = (byte)((mode == false) ? 1 : 0);

            byte[] data;
            data = oTool.QueryConfigData(addres, offsetof.CONFIG_CONTROL1, sendCryptoKey > 0);

            if (data == null)
                return false;

            byte secure;

            if (mode)
                data[0] = (byte)(data[0] | EEConfigControl1Bits.AuthenticationEnableBit);
            else
            {
                // ClearAuthenticationEnableBit is used as an AND mask, so every other bit of the
                // byte stays as read.
                data[0] = (byte)(data[0] & EEConfigControl1Bits.ClearAuthenticationEnableBit);
                secure = 1;

                return oTool.WriteConfigData(addres, offsetof.CONFIG_CONTROL1, data, secure > 0);
            }

            secure = 0;
            return oTool.WriteConfigData(addres, offsetof.CONFIG_CONTROL1, data, secure > 0);
        }

        /// <summary>
        /// Polls the device by reading 2 bytes of RAM at offset 0, up to 4 attempts with a 500 ms
        /// pause after each failed one. An offline device therefore costs at least 2 seconds of
        /// pauses, and any response with data counts as online.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsOnline(IAddres addres)
        {
            int index = 0;
            BaseMessage response;

            do
            {
                response = ReadRAM(addres, 2, 0);

                if ((response != null) && (response.Data != null))
                    break;

                Thread.Sleep(500);
                ++index;
            } while (index < 4);

            // index reaches 4 only when every attempt failed; a break leaves it at 0..3.
            if (index >= 4)
                return false;

            return true;
        }

        /// <summary>
        /// True for the same reference, including two nulls; false when only one is null or the
        /// lengths differ. Elements are compared through IList with Object.Equals, so boxed bytes
        /// compare by value. Two distinct byte[] {1, 2} arrays are equal, while a byte[] and an
        /// int[] holding the same numbers are not.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool ArraysEqual(Array a1, Array a2)
        {
            if (a1 == a2)
                return true;

            if (a1 != null && a2 != null)
            {
                if (a1.Length != a2.Length)
                    return false;

                for (int i = 0; i < a1.Length; i++)
                    if (!Object.Equals(((System.Collections.IList)a1)[i], ((System.Collections.IList)a2)[i]))
                        return false;

                return true;
            }

            return false;
        }

        #endregion

        #region IAdapter implementation
        /// <summary>
        /// Enumerated device list
        /// </summary>
        /// <returns></returns>
        public virtual List<string> EnumDevice()
        {
            // Returns the result of Enum() unchanged.
            return Enum();
        }

        /// <summary>
        /// Return handle port
        /// </summary>
        /// <returns></returns>
        public virtual IntPtr GetHPort()
        {
            // Пока не используется и возвращать не что нет смысла
            return IntPtr.Zero;
        }

        /// <summary>
        /// Has LON support? 
        /// Return must true
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool HasLon()
        {
            return true;
        }

        /// <summary>
        /// Hs nid support?
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool HasNid()
        {
            return true;
        }

        /// <summary>
        /// IsOpen
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsOpen()
        {
            // Reports the native interface state from NiIsOpen.
            return NiIsOpen();
        }

        /// <summary>
        /// Open the port
        /// </summary>
        /// <param name="name"></param>
        public virtual void Open(string name)
        {
            // Order matters here: the interface must be open before oTool is created, and oTool
            // must exist before QueryDomain(0) reads the adapter's own domain entry. Later
            // failures close the interface again before throwing.
            portName = name;
            NiInit(name);

            // Если не открылся
            if (!NiIsOpen())
                throw new OpenAdapterException(name);

            oTool = new OpenLDVtools(this);

            // Узнаем адрес для корела
            OutParam domainEntry = QueryDomain(0);

            // Ругаемся
            if (domainEntry == null)
            {
                Close();
                throw new QueryDomainException(name);
            }

            // Обновляем адрес
            if (domainEntry.GetDomainIdLength() == 0)
            {
                // With a zero-length domain the adapter is moved into a one-byte domain whose id
                // byte is 1, while subnet and node stay as read. This writes into the array
                // returned by GetDomainId.
                byte[] domain = domainEntry.GetDomainId();
                domain[0] = 0x1;

                bool updated = UpdateDomain(0, new LonAddress(domain, 1, domainEntry.GetSubnetId(), domainEntry.GetNodeId()));

                if (!updated)
                {
                    Close();
                    throw new UpdateDomainException();
                }

                // addres is set again here after the private UpdateDomain already stored one, so
                // it ends with domain length 1 and no key.
                byte node = (byte)domainEntry.GetNodeId();
                byte subnet = (byte)domainEntry.GetSubnetId();

                addres = new LonAddress(domain, 1, subnet, node);
                addres.SetCryptoKey(null);
            }
            else
            {
                byte node = (byte)domainEntry.GetNodeId();
                byte subnet = (byte)domainEntry.GetSubnetId();

                // domainEntry->DomainIDLength   - // Длина ID
                byte lenDomain = (byte)domainEntry.GetDomainIdLength();

                // domainEntry->DomainId         - // Идентификатор домена
                byte[] idDomain = domainEntry.GetDomainId();

                // The stored address keeps the reported domain id and length and gets no key.
                if (lenDomain != 0)
                {
                    addres = new LonAddress(idDomain, lenDomain, subnet, node);
                    addres.SetCryptoKey(null);
                }
            }
        }

        public virtual void OpenWithAddress(string name, IAddres addres, byte[] key)
        {
            // Opens the interface like Open but makes the adapter match a caller-given address. If
            // that address carries a NID that differs from the adapter's own, the interface is
            // closed and ReplaceAdapterException is thrown.
            portName = name;
            NiInit(name);

            // Если не открылся
            if (!NiIsOpen())
                throw new OpenAdapterException(name);

            oTool = new OpenLDVtools(this);

            // NID не совпали
            if (addres.GetNID() != null && !LonAdapter.ArraysEqual(GetAdapterNid().GetNID(), addres.GetNID()))
            {
                Close();
                throw new ReplaceAdapterException(name);
            }

            // Узнаем адрес для корела
            OutParam domainEntry = QueryDomain(0);

            // Ругаемся
            if (domainEntry == null)
            {
                Close();
                throw new QueryDomainException(name);
            }

            // Обновляем адрес
            addres.DomenID[0] = addres.ShortDomenAddres;
            // The caller's address object is changed in place: its first domain byte becomes the
            // short domain and its length 1, so after this call it describes a one-byte domain.
            addres.DomenLenght = 1;

            // The domain table is rewritten only on a mismatch; since IsEqualAddres ignores the
            // key and the later domain bytes, differences there alone cause no write.
            if (!IsEqualAddres(domainEntry, addres))
            {
                bool updated = UpdateDomain(0, addres);

                if (!updated)
                {
                    Close();
                    throw new UpdateDomainException();
                }
            }

            // A non-null key is stored and turns the local crypto flag on; a null key leaves the
            // key state and flag as they were.
            if (key != null)
            {
                SetKey(key);

                if (!GetCryptoMode())
                    SetAdapterMode(true);
            }

            // Запомним адрес адаптера
            SetAdapterAddres(addres);
        }

        /// <summary>
        /// Close the port
        /// </summary>
        public virtual void Close()
        {
            // NiClose runs only while the interface is open, while oTool is disposed whenever it
            // exists. Open and OpenWithAddress call this on their failure paths after oTool was
            // created.
            if (IsOpen())
                NiClose();

            if (oTool != null)
                oTool.Dispose();
        }
        
        /// <summary>
        /// Not need,but must be define
        /// </summary>
        /// <param name="revsion"></param>
        /// <returns></returns>
        public virtual int GetRevision(int revsion)
        {
            // Ignores its argument and returns 1.
            return 1;
        }

        /// <summary>
        /// Switch encript
        /// </summary>
        /// <param name="addres"></param>
        /// <param name="newKey"></param>
        /// <param name="setAutMode"></param>
        /// <param name="reset"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool SwitchEncript(IAddres addres, byte[] newKey, 
            [MarshalAs(UnmanagedType.U1)] bool setAutMode, 
            [MarshalAs(UnmanagedType.U1)] bool reset)
        {
            // Если устанавливаем ключ
            if (newKey != null)
            {
                // Checc our crypt mode.
                if (GetCryptoMode())
                    SetAdapterMode(false);

                // Запишем ключ в переносной закрытой памяти
                if (setAutMode && !oTool.WriteKey(addres, KeyGenerator.CreateS2Key(newKey)))
                {
                    // These branches run in order, and each failure throws
                    // ChangeEncryptionException with the address as format argument, so a step
                    // runs only after the earlier ones succeeded. The steps: write the S2 key to
                    // the device when setAutMode is set, write newKey into the device's domain
                    // entry 0, enable authentication when setAutMode is set, then reset if asked.
                    // With setAutMode false the first and third steps short-circuit and are
                    // skipped.
                    object[] argArray = new object[1] { addres };
                    throw new ChangeEncryptionException("Ошибка записи ключа Ks2 в память LON MCU устройства {0}", argArray);
                }
                    // Внесем текущий ключ в домен на адаптере
                else if (!oTool.UpdateDomain(addres, 0, addres, newKey))
                {
                    object[] argArray = new object[1] { addres };
                    throw new ChangeEncryptionException("Ошибка обновления таблицы доменов параметрами ключа KLON устройства {0}", argArray);
                } // Выставим аутентификацию
                // На сверхмалых устройствах эта функция с ошибками.
                else if (setAutMode && !SetAutMode(addres, true))
                {
                    object[] argArray = new object[1] { addres };
                    throw new ChangeEncryptionException("Ошибка включения аутентификации устройства {0}", argArray);
                } // Резетнем
                else if (reset)
                {
                    // The reset passes false as the crypto argument, and the new key is recorded
                    // on the address before IsOnline polls it. The local crypto flag was cleared
                    // at the start of this branch and is not set again here, so IsOnline runs with
                    // it off.
                    oTool.Reset(addres, false);

                    // Поменяли ключ - запомним его
                    addres.SetCryptoKey(newKey);

                    if (IsOnline(addres) == false)
                    {
                        object[] argArray = new object[1] { addres };
                        throw new ChangeEncryptionException("Ошибка перезагрузки устройства {0}", argArray);
                    }
                }
            }
            else
            {
                // Unlike most methods, a CheckDomain failure here is not caught, so
                // UpdateDomainException reaches the caller.
                CheckDomain(addres);

                // Authentication is turned off while the device still holds its key, and
                // SetAutMode sends that exchange with its secure argument set.
                if (setAutMode && !SetAutMode(addres, false))
                {
                    object[] argArray = new object[1] { addres };
                    throw new ChangeEncryptionException("Ошибка отключения аутентификации у устройства {0}", argArray);
                }

                if (reset)
                {
                    // The reset passes true as the crypto argument, and the key is cleared on the
                    // address before IsOnline polls it.
                    oTool.Reset(addres, true);

                    // Просто запомним, что ключ у нас уже другой.     
                    addres.SetCryptoKey(null);

                    if (IsOnline(addres) == false)
                    {
                        object[] argArray = new object[1] { addres };
                        throw new ChangeEncryptionException("Ошибка перезагрузки устройства {0}", argArray);
                    }
                }
            }

            // Reaching this point means every requested step succeeded; when newKey is set but
            // reset is false, the device is neither reset nor checked and the address keeps its
            // old key.
            return true;
        }

        /// <summary>
        /// Set a delegate function.
        /// Not used.
        /// </summary>
        /// <param name="findDelegate"></param>
        public virtual void SetDelegate(FindDeviceDelegate findDelegate)
        {
            // Delegate.Combine appends the handler, so passing the same handler twice registers it
            // twice.
            OnFindDevice = (FindDeviceDelegate)Delegate.Combine(OnFindDevice, findDelegate);
        }

        /// <summary>
        /// Delete a delegate function
        /// Not used.
        /// </summary>
        /// <param name="findDelegate"></param>
        public virtual void DeleteDelegate(FindDeviceDelegate findDelegate)
        {
            // Delegate.Remove drops the last matching registration and leaves the list unchanged
            // when the handler is absent; removing the only one leaves the field null.
            OnFindDevice = (FindDeviceDelegate)Delegate.Remove(OnFindDevice, findDelegate);
        }

        /// <summary>
        /// Not used. 
        /// 9.4.3df некоторые адаптеры способны одномоментно принимать сообщения сразу от всех корелов. Нам это не нужно.
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Subscribe()
        {
            return true;
        }

        /// <summary>
        /// Not used.
        /// 9.4.3df некоторые адаптеры способны одномоментно принимать сообщения сразу от всех корелов. Нам это не нужно.
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Unsubscribe()
        {
            return true;
        }


        /// <summary>
        /// Set Ram or Rom memory area.
        /// </summary>
        /// <param name="addres"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MemSet(IAddres addres, int offset, short size, byte mask)
        {
            // The pattern shared by the remote calls below: CheckDomain first, then oTool with the
            // current crypto flag. Only UpdateDomainException is turned into false or null; other
            // exceptions pass through.
            try
            {
                CheckDomain(addres);
                return oTool.MemSet(addres, offset, size, mask, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        /// <summary>
        /// Not used.
        /// </summary>
        /// <param name="addres"></param>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public virtual BaseMessage ReadWriteBrasletData(IAddres addres, int command, byte[] data, int size)
        {
            return null;
        }

        /// <summary>
        /// Run some command on the remote device
        /// </summary>
        /// <param name="addres"></param>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public virtual BaseMessage SetCommand(IAddres addres, int command, byte[] data, int size)
        {
            try
            {
                CheckDomain(addres);

                // The payload is wrapped in an LDVMessage of size bytes at offset 0; a CheckDomain
                // failure returns null.
                return oTool.WriteNode(addres, command, new LDVMessage(data, size, 0), isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        /// <summary>
        /// After calling this function the device will listen when his network adddress will change
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool UpdateAddress(IAddres destinationAddres, [MarshalAs(UnmanagedType.U1)] bool isKsg)
        {
            try
            {
                CheckDomain(destinationAddres);
                // isKsg is passed straight to oTool together with the crypto flag.
                return oTool.UpdateAddress(destinationAddres, isKsg, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool UpdateAddressByIndex(IAddres destinationAddres, int index, int addres)
        {
            try
            {
                CheckDomain(destinationAddres);
                // Both int arguments are cast to byte, so only their low 8 bits reach oTool; 300
                // would arrive as 44.
                return oTool.UpdateAddress(destinationAddres, (byte)index, (byte)addres, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool LeaveDomain(IAddres destinationAddres)
        {
            try
            {
                CheckDomain(destinationAddres);
                // Unlike most remote calls, no crypto flag is passed.
                return oTool.LeaveDomain(destinationAddres);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        public virtual IAddres FindDevice(IAddres addres)
        {
            try
            {
                CheckDomain(addres);
                // Also passes no crypto flag; returns null when CheckDomain fails.
                return oTool.FindDevice(addres);
            } 
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        /// <summary>
        /// Get adapter address
        /// </summary>
        /// <returns></returns>
        public virtual IAddres GetAdapterNid()
        {
            // Reads the adapter's own NID through oTool, so it needs an opened adapter;
            // OpenWithAddress uses it to reject a NID mismatch.
            return oTool.GetNid();
        }

        /// <summary>
        /// Get NID
        /// </summary>
        /// <param name="addres"></param>
        /// <returns></returns>
        public virtual IAddres GetNid(IAddres addres)
        {
            try
            {
                CheckDomain(addres);
                return oTool.GetNid(addres, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        public virtual IAddres GetAddress()
        {
            // The copy always reports a one-byte domain, and no key is set on it here.
            return new LonAddress(addres.DomenID, 1, addres.SegmentAddres, addres.NodeAddres);
        }

        /// <summary>
        /// GetAddress supplies the left side of the comparison, always with domain length 1. A
        /// successful write goes through the private UpdateDomain, which also pauses 500 ms and
        /// replaces keyLON and the stored adapter address.
        /// </summary>
        public virtual void SetAddress(IAddres newAddres)
        {
            // The domain is rewritten only when the address really differs; a failed write throws.
            if (!GetAddress().IsEqual(newAddres) && !UpdateDomain(0, newAddres))
                throw new UpdateDomainException();
        }

        public virtual string GetInterfaceName()
        {
            return portName;
        }

        public virtual int GetVersion()
        {
            return LDV_CUSTOM_VER;
        }

        public virtual void Wink(IAddres addres)
        {
            try
            {
                CheckDomain(addres);
                // Nothing is reported: a CheckDomain failure is swallowed, so callers cannot tell
                // whether the wink was sent.
                oTool.Wink(addres, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Reset(IAddres addres)
        {
            try
            {
                CheckDomain(addres);
                // Returns oTool's result with the current crypto flag; false on a CheckDomain
                // failure.
                return oTool.Reset(addres, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool SetNodeMode(IAddres addres, byte mode, byte state)
        {
            try
            {
                CheckDomain(addres);
                // mode and state are passed to oTool unchanged.
                return oTool.SetNodeMode(addres, mode, state, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteMemory(IAddres addres, byte mode, int offset, byte form, byte[] data, int size)
        {
            try
            {
                CheckDomain(addres);
                return oTool.WriteMemory(addres, mode, offset, form, data, size, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        public virtual BaseMessage QueryStatus(IAddres addres)
        {
            try
            {
                CheckDomain(addres);
                return oTool.QueryStatus(addres, isCryptoEnable);
            } 
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool ChecksumRecalculate(IAddres addres)
        {
            try
            {
                CheckDomain(addres);
                return oTool.ChecksumRecalculate(addres, 1, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool ClearStatus(IAddres addres)
        {
            try
            {
                CheckDomain(addres);
                // This overload targets a remote device; GetStatistics calls the no-argument
                // ClearStatus instead.
                return oTool.ClearStatus(addres, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            } 
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Write(IAddres addres, byte[] data, int size, int offset, AdapterMemoryOperations operation)
        {
            try
            {
                CheckDomain(addres);

                // The message is built before the switch, but the SNVT_MEMORY case ignores it and
                // passes the raw data, size and offset to WriteMemory with mode 0 and form 0.
                LDVMessage msg = new LDVMessage(data, size, offset);

                switch (operation)
                {
                    case AdapterMemoryOperations.RAM:
                        return oTool.WriteRAM(addres, msg, isCryptoEnable);
                    case AdapterMemoryOperations.ROM:
                        return oTool.WriteROM(addres, msg, isCryptoEnable);
                    case AdapterMemoryOperations.EXT_RAM:
                        return oTool.WriteExtRAM(addres, msg, isCryptoEnable);
                    case AdapterMemoryOperations.EXT_ROM:
                        return oTool.WriteExtROM(addres, msg, isCryptoEnable);
                    case AdapterMemoryOperations.RF_INT_RAM:
                        return oTool.WriteRfIntRAM(addres, msg, isCryptoEnable);
                    case AdapterMemoryOperations.RF_INT_ROM:
                        return oTool.WriteRfIntROM(addres, msg, isCryptoEnable);
                    case AdapterMemoryOperations.RF_EXT_RAM:
                        return oTool.WriteRfExtRAM(addres, msg, isCryptoEnable);
                    case AdapterMemoryOperations.RF_EXT_ROM:
                        return oTool.WriteRfExtROM(addres, msg, isCryptoEnable);
                    // BINDING and any value not listed reach the final return false without
                    // writing.
                    case AdapterMemoryOperations.BINDING:
                        break;
                    case AdapterMemoryOperations.SNVT_MEMORY:
                        return oTool.WriteMemory(addres, 0, offset, 0, data, size, isCryptoEnable);
                }
            }
            catch (UpdateDomainException)
            {
                return false;
            }

            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteROM(IAddres addres, byte[] data, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                    return oTool.WriteROM(addres, new LDVMessage(data, size, offset), isCryptoEnable);
            } 
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteExtROM(IAddres addres, byte[] data, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.WriteExtROM(addres, new LDVMessage(data, size, offset), isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteRfROM(IAddres addres, byte[] data, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                // The Rf methods without Ext call oTool's internal (Int) variants.
                return oTool.WriteRfIntROM(addres, new LDVMessage(data, size, offset), isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteRAM(IAddres addres, byte[] data, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.WriteRAM(addres, new LDVMessage(data, size, offset), isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteExtRAM(IAddres addres, byte[] data, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.WriteExtRAM(addres, new LDVMessage(data, size, offset), isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteRfRAM(IAddres addres, byte[] data, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.WriteRfIntRAM(addres, new LDVMessage(data, size, offset), isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteRfExtROM(IAddres addres, byte[] data, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.WriteRfExtROM(addres, new LDVMessage(data, size, offset), isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteRfExtRAM(IAddres addres, byte[] data, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.WriteRfExtRAM(addres, new LDVMessage(data, size, offset), isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike oTool, the public read methods take size before offset, and each call here passes
        /// them to oTool as offset then size. For example Read(a, 16, 0x100, RAM) asks for 16 bytes
        /// at offset 0x100. BINDING, SNVT_MEMORY and unlisted values return null.
        /// </summary>
        public virtual BaseMessage Read(IAddres addres, int size, int offset, AdapterMemoryOperations operation)
        {
            try
            {
                CheckDomain(addres);

                switch (operation)
                {
                    case AdapterMemoryOperations.RAM:
                        return oTool.ReadRAM(addres, offset, size, isCryptoEnable);
                    case AdapterMemoryOperations.ROM:
                        return oTool.ReadROM(addres, offset, size, isCryptoEnable);
                    case AdapterMemoryOperations.EXT_RAM:
                        return oTool.ReadExtRAM(addres, offset, size, isCryptoEnable);
                    case AdapterMemoryOperations.EXT_ROM:
                        return oTool.ReadExtROM(addres, offset, size, isCryptoEnable);
                    case AdapterMemoryOperations.RF_INT_RAM:
                        return oTool.ReadRfRAM(addres, offset, size, isCryptoEnable);
                    case AdapterMemoryOperations.RF_INT_ROM:
                        return oTool.ReadRfROM(addres, offset, size, isCryptoEnable);
                    case AdapterMemoryOperations.RF_EXT_RAM:
                        return oTool.ReadRfExtRAM(addres, offset, size, isCryptoEnable);
                    case AdapterMemoryOperations.RF_EXT_ROM:
                        return oTool.ReadRfExtROM(addres, offset, size, isCryptoEnable);
                }
            }
            catch (UpdateDomainException)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// IsOnline calls this with size 2 and offset 0.
        /// </summary>
        public virtual BaseMessage ReadRAM(IAddres addres, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.ReadRAM(addres, offset, size, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        public virtual BaseMessage ReadROM(IAddres addres, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.ReadROM(addres, offset, size, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        public virtual BaseMessage ReadExtRAM(IAddres addres, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.ReadExtRAM(addres, offset, size, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        public virtual BaseMessage ReadExtROM(IAddres addres, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.ReadExtROM(addres, offset, size, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        public virtual BaseMessage ReadRfROM(IAddres addres, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.ReadRfROM(addres, offset, size, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        public virtual BaseMessage ReadRfRAM(IAddres addres, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.ReadRfRAM(addres, offset, size, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        public virtual BaseMessage ReadRfExtROM(IAddres addres, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.ReadRfExtROM(addres, offset, size, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        public virtual BaseMessage ReadRfExtRAM(IAddres addres, int size, int offset)
        {
            try
            {
                CheckDomain(addres);
                return oTool.ReadRfExtRAM(addres, offset, size, isCryptoEnable);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        public virtual IRetrieveStatus GetStatistics()
        {
            // The reply is built before the clear, so a read showing a Layer2Received of 60001
            // still returns 60001, and only then is oTool.ClearStatus() called. A value of exactly
            // 60000 triggers no clear.
            RetrieveStatusStruct reply = new RetrieveStatusStruct(oTool.GetStatistics());

            if (reply.Layer2Received > 60000)
                oTool.ClearStatus();

            return reply;
        }

        public virtual BaseMessage QueryConfigData(IAddres addres)
        {
            try
            {
                CheckDomain(addres);
                // A null result stays null; otherwise the whole array becomes the message, sized
                // by its length.
                byte[] retresult = oTool.QueryConfigData(addres, isCryptoEnable);
                return retresult == null ? null : new LDVMessage(retresult, retresult.Length);
            }
            catch (UpdateDomainException)
            {
                return null;
            }
        }

        /// <summary>
        /// Compares only the first domain byte, the domain length, subnet and node; the key and the
        /// later domain bytes play no part. An entry with domain {5, 9}, length 1, subnet 2 and
        /// node 3 equals an address whose DomenID starts with 5 and whose length, subnet and node
        /// are 1, 2 and 3.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEqualAddres(OutParam param, IAddres address)
        {
            byte[] Domain = param.GetDomainId();
            byte SubNet;
            byte Node;
            byte DomainLength = (byte)param.GetDomainIdLength();
                       
            SubNet = (byte)param.GetSubnetId();
            Node = (byte)param.GetNodeId();

            // Не равны только на стороне лона , на стороне хостав они равны
            byte[] lonkey = param.GetKey();

            if ( Domain[0] == address.DomenID[0] &&
                    DomainLength == address.DomenLenght &&
                    SubNet == address.SegmentAddres &&
                    Node == address.NodeAddres )
            {
                return true;
            }

            return false;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool OpeningCaseBEV()
        {
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsBusy(int timeout)
        {
            // Reports not busy whatever the timeout.
            return false;
        }

        public virtual AdapterTypesEnum GetAdapterType()
        {
            return AdapterTypesEnum.Lon;
        }

        public virtual AdapterDescription Description
        {
            get
            {
                // A new description is built on each read, and ConnectionString is null until Open
                // or OpenWithAddress stores a port name.
                AdapterDescription description = new AdapterDescription();
                description.Name = "LON";
                description.ConnectionString = portName;
                return description;
            }
        }
        #endregion

        #region IDisposable Members

        [HandleProcessCorruptedStateExceptions()]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing true the adapter is released first, and base.Dispose(true) runs in
            // finally, so base cleanup happens even when releasing throws; that exception still
            // propagates. With false only the base class runs.
            if (disposing)
            {
                try
                {
                    ReleaseAdapter();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
                base.Dispose(false);
        }

        #endregion
    }
}
