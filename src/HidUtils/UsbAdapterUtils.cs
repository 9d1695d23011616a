/*
 * Keeps a cache of connected USB HID devices from two vendor IDs and gives them readable names,
 * and maps a vendor/product ID pair to a numeric type and subtype. All public lookups take the
 * shared syncObj lock and build the cache on first use through InitHidDevicesList. That method
 * reads manufacturer, product and serial strings for each matching device and stores them in
 * hidDevices, keyed by file system name. It also subscribes to device-list changes, so the cache
 * is rebuilt in the background when devices are plugged in or removed. The type lookup checks the
 * hard-coded special cases first and then the productVidPids table that the static constructor
 * fills.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using log4net;

namespace HidUtils
{
    /// <summary>
    /// Утилита для подключения MirsBase к адаптеру через USB HID.
    /// </summary>
    public static class UsbAdapterUtils
    {
        /// <summary>
        /// VID адаптера "Jalsavan" выпускавшегося до 2016 г
        /// На нем сидел старый загрузчик и наша микропрограмма.
        /// Эти устройства распознаются по productString
        /// </summary>
        internal const int OldTelvanorVid = 0x04D8;

        /// <summary>
        /// VID адаптера "Jalsavan" выпускавшегося после 2016 г.
        /// На нем сидит новый загрузчик.
        /// </summary>
        internal const int NewTelvanorVid = 0x2BA9;

        /// <summary>
        /// Синхронизация доступа к классу
        /// </summary>
        private static readonly object syncObj = new object();

        /// <summary>
        /// Логгер
        /// </summary>
        private static readonly ILog log =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Вид и подвид устройства по его VID и PID.
        /// </summary>
        private static List<UsbDescriptor> productVidPids;

        /// <summary>
        /// Количество повторов при получении описания устройства
        /// </summary>
        private const int Repeat = 10;

        /// <summary>
        /// Инициализирован ли список всех актуальных устройств
        /// </summary>
        private static bool deviceListInited;

        /// <summary>
        /// Список всех актуальных устройств
        /// </summary>
        private static volatile FilteredDeviceList deviceList;

        /// <summary>
        /// "Онлайн" HID-устройства.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Tuple<HidDevice, string, string>> hidDevices;

        /// <summary>
        /// Статический конструктор
        /// </summary>
        static UsbAdapterUtils()
        {
            // The cache is only created here; it stays empty until the first public call runs
            // InitHidDevicesList. The VID/PID table must exist before then, because the
            // enumeration filter reads it.
            hidDevices = new ConcurrentDictionary<string, Tuple<HidDevice, string, string>>();
            FillProductIds();
        }

        /// <summary>
        /// Получить HID-устройство по имени.
        /// Имя получается при помощи метода GetHidDeviceName. Фактически имя состоит (может состоять) из: производителя, имени продукта и серийного номера.
        /// </summary>
        public static HidDevice GetHidDeviceByName(string name)
        {
            // The whole lookup runs under syncObj, so it cannot read the dictionary halfway
            // through a full rebuild, which clears the dictionary and refills it under the same
            // lock.
            lock (syncObj)
            {
                if (!deviceListInited)
                {
                    InitHidDevicesList();
                }

                // The search is a linear, case-sensitive ordinal match on the stored name. If two
                // devices share a name, whichever the dictionary enumerates first is returned,
                // because ConcurrentDictionary has no defined order. An unknown name gives null.
                return hidDevices.Values.FirstOrDefault(tuple => string.Equals(tuple.Item2, name, StringComparison.Ordinal))?.Item1;
            }
        }

        /// <summary>
        /// Получить HID-устройство по имени.
        /// Имя получается при помощи метода GetHidDeviceName. Фактически имя состоит (может состоять) из: производителя, имени продукта и серийного номера.
        /// </summary>
        public static HidDevice GetHidDeviceByName(string name, out string hidDeviceName, out string hidProductName)
        {
            lock (syncObj)
            {
                if (!deviceListInited)
                {
                    InitHidDevicesList();
                }

                // This does the same lookup as the overload above. When no device matches, both
                // out values are null as well as the result.
                var tuple = hidDevices.Values.FirstOrDefault(t => string.Equals(t.Item2, name, StringComparison.Ordinal));
                hidDeviceName = tuple?.Item2;
                hidProductName = tuple?.Item3;
                return tuple?.Item1;
            }
        }

        /// <summary>
        /// Получить "имя" HID-устройства.
        /// В HID диапазона 0x2BA9 (11193) производитель, имя продукта и серийный номер часть сервиса.
        /// </summary>
        public static string GetHidDeviceName(HidDevice dev)
        {
            // The product string is discarded; only the cached name is returned.
            return GetHidDeviceName(dev, out _);
        }

        /// <summary>
        /// Получить "имя" HID-устройства.
        /// В HID диапазона 0x2BA9 (11193) производитель, имя продукта и серийный номер часть сервиса.
        /// </summary>
        public static string GetHidDeviceName(HidDevice hidDevice, out string productString)
        {
            lock (syncObj)
            {
                // This flag records whether the cache existed before this call. A miss right after
                // a fresh build is final, but a miss on an older cache may only mean that a new
                // device has not been read yet.
                var deviceListWasInited = true;
                if (!deviceListInited)
                {
                    deviceListWasInited = false;
                    InitHidDevicesList();
                }

                // The file system path is the dictionary key, so the device is matched by path,
                // not by object identity.
                var fsName = hidDevice.GetFileSystemName();
                if (hidDevices.TryGetValue(fsName, out var pair))
                {
                    productString = pair.Item3;
                    return pair.Item2;
                }

                // On a miss with an older cache, a refresh pass is run. It keeps the existing
                // entries and makes a single attempt, adding only paths that are not yet cached,
                // and then the lookup is repeated.
                if (deviceListWasInited)
                {
                    InitHidDevicesList(true);
                    if (hidDevices.TryGetValue(fsName, out pair))
                    {
                        productString = pair.Item3;
                        return pair.Item2;
                    }
                }

                // The device is not in the cache, for example because its VID/PID is not in the
                // table or its strings could not be read, so both outputs are null.
                productString = null;
                return null;
            }
        }

        /// <summary>
        /// Вызвать перечисление HID устройств
        /// </summary>
        internal static HidDevice[] EnumHidDevices()
        {
            lock (syncObj)
            {
                if (!deviceListInited)
                {
                    InitHidDevicesList();
                }

                // This takes a snapshot array of the cached devices, so callers can iterate it
                // after the lock is released.
                return hidDevices.Values.Select(tuple => tuple.Item1).ToArray();
            }
        }

        /// <summary>
        /// Вызвать перечисление HID устройств
        /// </summary>
        public static List<string> Enum()
        {
            lock (syncObj)
            {
                if (!deviceListInited)
                {
                    InitHidDevicesList();
                }

                // This returns a new list of cached names that callers may modify without touching
                // the cache.
                return new List<string>(hidDevices.Values.Select(tuple => tuple.Item2).ToArray());
            }
        }

        /// <summary>
        /// Получить Type и SubType для USB устройства по его VID и PID
        /// </summary>
        public static bool TryGetDevTypeAndSubtypeForUSBVidPid(int vid, int pid, string productString, out int type, out int subType)
        {
            // When the method returns false, both outputs stay 0.
            type = 0;
            subType = 0;
            var idFound = false;

            // An unknown VID matches no case, so idFound stays false and the table is searched
            // next. For example, the new VID with PID 0x0C is not a special case, so the table
            // entry gives type 0x18 and subtype 6.
            switch (vid)
            {
                //Выпущены до 2016 года. Загрузчик не обновляемый!
                case OldTelvanorVid:
                    switch (pid)
                    {
                        // Only PID 0x3F is special for the old VID. An exact ordinal match of the
                        // product string gives subtype 0, and anything else gives -1.
                        case 0x3F: //63
                            type = 0x80;
                            // Задача #5794 определение старых RR-PRO (2016г)
                            // поэтому для старых продуктов имя если equals 'RR-PRO'
                            // !!!artifact!!!
                            subType = string.Equals(productString, "RR-PRO") ? 0 : -1;
                            // Setting this flag skips the table, whose entry for this PID holds
                            // subtype 0.
                            idFound = true;
                            break;

                        default:
                            idFound = false;
                            break;
                    }

                    break;

                case NewTelvanorVid:
                    switch (pid)
                    {
                        // For PID 0 the subtype depends only on the product string. An exact match
                        // of the first literal gives 1, a string that contains the second literal
                        // gives 3, and anything else gives 0.
                        case 0x0000:
                            type = 0x80;
                            subType = string.Equals(productString, "RR-PROisp.UMT") ? 1 :
                                productString.Contains("Tablo-RR-PRO") ? 3 : 0;
                            idFound = true;
                            break;

                        default:
                            idFound = false;
                            break;
                    }

                    break;
            }

            // True here means the VID/PID was resolved by the special cases
            // above. The table entries for those PIDs hold placeholder subtypes that must not be
            // used.
            if (idFound)
            {
                return true;
            }

            // The first entry whose VID matches and whose PID list contains the pid is used. PIDs
            // that are absent from the table return false.
            var descriptor = productVidPids.FirstOrDefault(entry => entry.VID == vid && entry.PIDs.Contains(pid));
            if (descriptor == null)
            {
                return false;
            }

            type = descriptor.Type;
            subType = descriptor.SubType;
            return true;
        }

        /// <summary>
        /// При измнении списка подключенных устройств обновим список
        /// </summary>
        private static void DeviceListOnChanged(object sender, DeviceListChangedEventArgs e)
        {
            // The rebuild runs on the thread pool so that the change notification returns at once.
            // The rebuild blocks on syncObj until any lookup in progress finishes, then clears the
            // cache and refills it.
            Task.Run(() =>
            {
                InitHidDevicesList();
            });
        }

        /// <summary>
        /// Попытаться получить описания (производитель, наименование, серийный номер) DeviceID с повторами
        /// </summary>
        /// <returns></returns>
        private static bool GetHidDescs(HidDevice dev, out string manufacturer, out string productName,
            out string serialNumber)
        {
            manufacturer = null;
            productName = null;
            serialNumber = null;

            // Each pass re-reads only the strings that are still blank, for up to Repeat passes.
            // If all ten passes fail, the method returns false, but any strings it did read stay
            // in the out parameters.
            for (var rep = 0; rep < Repeat; rep++)
            {
                var allRead = true;
                // A string read in an earlier pass is kept, so a device that answers some queries
                // and not others is not queried again for the strings it already gave.
                if (string.IsNullOrWhiteSpace(manufacturer))
                {
                    if (!GetManufacturer(dev, out manufacturer))
                    {
                        allRead = false;
                    }
                }

                if (string.IsNullOrWhiteSpace(productName))
                {
                    if (!GetProductName(dev, out productName))
                    {
                        allRead = false;
                    }
                }

                if (string.IsNullOrWhiteSpace(serialNumber))
                {
                    if (!GetSerialNumber(dev, out serialNumber))
                    {
                        allRead = false;
                    }
                }

                // allRead is reset at the start of every pass, so this is true only when every
                // query made in this pass succeeded.
                if (allRead)
                {
                    return true;
                }
            }

            // All passes failed, so callers treat the device as unnamed.
            return false;
        }

        /// <summary>
        /// Вычислить человеческое имя
        /// </summary>
        private static string GetHidDeviceFriendlyName(string productString, string manufacturer, string serialNumber)
        {
            // The three parts are joined by single spaces, for example "M P s/n: 123".
            // Manufacturer and product already have their spaces removed, so only the serial part
            // can contain further spaces.
            return $"{manufacturer} {productString} {serialNumber}";
        }

        /// <summary>
        /// Получить "имя" HID-устройства.
        /// В HID диапазона 0x2BA9 (11193) производитель, имя продукта и серийный номер часть сервиса.
        /// </summary>
        private static string GetHidDeviceNameQuick(HidDevice dev, out string productString)
        {
            // Despite the name, this uses the retrying GetHidDescs, so one call can query the
            // device up to ten times per string.
            if (!GetHidDescs(dev, out var manufacturer, out productString, out var serialNumber))
            {
                return null;
            }

            return GetHidDeviceFriendlyName(productString, manufacturer, serialNumber);
        }

        /// <summary>
        /// Получить "имя" HID-устройства. без повторов
        /// В HID диапазона 0x2BA9 (11193) производитель, имя продукта и серийный номер часть сервиса.
        /// </summary>
        private static bool GetHidDescsQuick(HidDevice dev, out string manufacturer, out string productName, out string serialNumber)
        {
            manufacturer = null;
            productName = null;
            serialNumber = null;

            // The strings are read in a fixed order with no retries, and the method stops at the
            // first failure. Later out values then stay null.
            if (!GetManufacturer(dev, out manufacturer))
            {
                return false;
            }

            if (!GetProductName(dev, out productName))
            {
                return false;
            }

            if (!GetSerialNumber(dev, out serialNumber))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The value is reformatted rather than returned raw. Any exception, including one from an
        /// index that is out of range after Split, is caught below and reported as false.
        /// </summary>
        private static bool GetSerialNumber(HidDevice dev, out string serialNumber)
        {
            try
            {
                serialNumber = null;
                var data = dev.GetSerialNumber();
                if (!string.IsNullOrWhiteSpace(data))
                {
                    // "SN" must appear after position 0 to take this branch. A string that starts
                    // with "SN", or does not contain it at all, goes to the else branch.
                    if (data.IndexOf("SN", StringComparison.Ordinal) > 0)
                    {
                        // This takes the fourth space-separated word and drops its first two
                        // characters. For example, "a b c SN123" becomes "s/n: 123".
                        serialNumber = "s/n: " + data.Split(' ')[3].Substring(2);
                    }
                    else
                    {
                        // This takes the third space-separated word, so "a b c" becomes "s/n: c".
                        serialNumber = "s/n: " + data.Split(' ')[2];
                    }
                }

                // A null or blank raw value leaves serialNumber null, which counts as a failure.
                if (string.IsNullOrWhiteSpace(serialNumber))
                {
                    log.Warn("Ошибка получения UsbHid SerialNumber");
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                // The out value is cleared here because the assignment in the try block may not
                // have run.
                log.Warn("Исключение при получении UsbHid SerialNumber");
                serialNumber = null;
                return false;
            }
        }

        /// <summary>
        /// Spaces are removed from the product name. The result is what gets stored as Item3 and
        /// passed to the type lookup, so the product-string literals there are compared against
        /// this space-free form.
        /// </summary>
        private static bool GetProductName(HidDevice dev, out string productString)
        {
            try
            {
                // A null name from the device stays null through the null-conditional call and is
                // then reported as a failure.
                productString = dev.GetProductName()?.Replace(" ", string.Empty);
                if (string.IsNullOrWhiteSpace(productString))
                {
                    log.Warn($"Ошибка получения UsbHid ProductName");
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                log.Warn("Исключение при получении UsbHid ProductName");
                productString = null;
                return false;
            }
        }

        /// <summary>
        /// This works like GetProductName: the result has spaces removed, and a null, blank or
        /// throwing read returns false.
        /// </summary>
        private static bool GetManufacturer(HidDevice dev, out string manufacturer)
        {
            try
            {
                // Removing spaces keeps the manufacturer a single word in the friendly name.
                manufacturer = dev.GetManufacturer()?.Replace(" ", string.Empty);
                if (string.IsNullOrWhiteSpace(manufacturer))
                {
                    log.Warn("Ошибка получения UsbHid Manufacturer");
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                log.Warn("Исключение при получении UsbHid Manufacturer");
                manufacturer = null;
                return false;
            }
        }

        /// <summary>
        /// Заполнить список соответствия VID\PID и типов и подтипов
        ///
        /// Начиная с 2016 года завод изменил уникальный идентификатор устройства по рекомендациям фирмы STM.
        /// Поэтому теперь старые микропрограммы несовместимы с новыми устройствами. 
        /// При такой замене ПП ПКР-GSM выпута позднее 2016 года необходимо будет заменить и микропрограмму.
        /// 
        /// По VID и PID="0": обязательно надо указывать свойство productString,
        /// т.к. в этом случае тип устройства определяется productString.
        /// </summary>
        private static void FillProductIds()
        {
            // The table is rebuilt from scratch on each call. It serves as both the enumeration
            // filter and the type source, so a PID that is missing from it is neither cached nor
            // typed.
            productVidPids = new List<UsbDescriptor>
            {
                //Выпущены до 2016 года. Загрузчик не обновляемый!
                new UsbDescriptor
                (
                    OldTelvanorVid,
                    new[] {0x3F}, //63
                    0x80,
                    0, // Не использовать (subType будет определен по productString или разделение по Vid/Pid невозможно).
                    "#5794 определение старых RR-PRO (2016г), equals magic string 'RR-PRO'. !!!artifact!!!"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x00},//0
                    0x80,
                    0, // Не использовать (subType будет определен по productString или разделение по Vid/Pid невозможно).
                    "РР-ПРО (128,0), Табло-РР-ПРО (128,3) 'Contains('Tablo-RR-PRO')', РР исп УМТ (128,1) 'Equals('RR-PROisp.UMT')'. !!!artifact!!!"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x01}, //1
                    0x16, //22
                    0x05, //5
                    "РР-И ПРО"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x02}, //2
                    0x80,
                    0x74, //116
                    "Зарядное уст-во Браслет-Р-ПРО"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x03}, //3
                    0x00,
                    0x00,
                    "ПКР-GSM 2SIM"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x05}, //5
                    0x00,
                    0x00,
                    "Радиокнопка-ПРО"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x06}, //6
                    0x00,
                    0x00,
                    "Экипаж-ПРО"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x07}, //7
                    0x80,
                    -2,
                    "Адаптер для извещателей ПРО"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x08},
                    0x16, //22
                    0x06, //6
                    "WL-8-TRV (RR-V-PRO)"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x0A}, //10
                    0x1C, //28
                    0x00, //0
					"РР-И-ПРОx2"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x0C}, //12
                    0x18, //24
                    0x06, //6
                    "ПС-И3"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x0D}, //13
                    0x80,
                    0x08, //8
					"Пульт-РР-ПРО"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x0E}, //14
                    0x1C,
                    0x01,
                    "Панель-1-ПРО"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x0F}, //15
                    0x1C,
                    0x02,
                    "Панель-2-ПРО"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x10}, //16
                    0x80,
                    0x0B, //11
                    "РР-ПРО исп. М 470-5"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x11}, //17
                    0x80,
                    0x0C, //12
                    "WL8-TRH"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x12}, //18
                    0x1C,
                    0x03,
                    "Панель-3-ПРО"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x13}, //19
                    0x1C,
                    0x04,
                    "МСЛ240-И"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x14}, //20
                    0x1B,
                    0x03,
                    "MK-IP"
                ),
                new UsbDescriptor
                (
                    NewTelvanorVid,
                    new[] {0x16}, //22
                    0x80,
                    0x0F, //15
                    "РР-ПРО исп. УМТ 470-5"
                ),
            };
        }

        /// <summary>
        /// Получить все активные HID-устройства.
        /// </summary>
        private static void InitHidDevicesList(bool onlyRefresh = false)
        {
            // One enumeration pass returns false if any matching device could not be named. That
            // device is left out, and the caller may try again.
            bool FillDevList()
            {
                var successGetAllData = true;
                // Получить все устройства.
                lock (syncObj)
                {
                    // The filtered list and its change subscription are created once, on the first
                    // pass. Later rebuilds reuse the same list, so the handler is not added twice.
                    if (deviceList == null)
                    {
                        deviceList = new FilteredDeviceList();
                        // Only HID devices with one of the two vendor IDs are admitted. Their
                        // product IDs are checked separately below.
                        deviceList.Add(DeviceList.Local, device => device is HidDevice dev && (dev.VendorID == NewTelvanorVid || dev.VendorID == OldTelvanorVid));
                        deviceList.Changed += DeviceListOnChanged;
                    }

                    // The devices are copied to an array first, so the loop works on a snapshot
                    // even if the device list changes meanwhile.
                    foreach (var hidDevice in deviceList.GetHidDevices().ToArray().AsParallel())
                    {
                        var vid = hidDevice.VendorID;
                        var pid = hidDevice.ProductID;
                        // A device with a known vendor ID but an unlisted PID is skipped and does
                        // not count as a failure.
                        if (productVidPids.Any(vidPids => vid == vidPids.VID && vidPids.PIDs.Contains(pid)))
                        {
                            var fsName = hidDevice.GetFileSystemName();
                            // Already cached paths are not read again, so a retry or refresh only
                            // queries devices that are new or still unnamed.
                            if (hidDevices.ContainsKey(fsName))
                            {
                                continue;
                            }

                            // Naming can take up to ten tries per string while syncObj is held, so
                            // lookups on other threads wait for it.
                            var name = GetHidDeviceNameQuick(hidDevice, out var productString);
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                // The path was just checked as absent, so this normally adds. The
                                // update branch stores the same values in case the entry appeared
                                // meanwhile.
                                hidDevices.AddOrUpdate(
                                    fsName,
                                    s => new Tuple<HidDevice, string, string>(hidDevice, name, productString),
                                    (s, tuple) => new Tuple<HidDevice, string, string>(hidDevice, name, productString)
                                );
                            }
                            else
                            {
                                // A failure does not stop the loop, so the other devices in the
                                // same pass are still cached.
                                successGetAllData = false;
                            }
                        }
                    }

                    return successGetAllData;
                }
            }

// Получить описания устройств.
            lock (syncObj)
            {
                // The flag is set before filling, so a lookup that enters this lock later does not
                // start a second build, even if this one ends with gaps.
                deviceListInited = true;
                if (!onlyRefresh)
                {
                    // A full rebuild drops every entry, so unplugged devices disappear. A refresh
                    // keeps them.
                    hidDevices.Clear();
                }

                var sw = new Stopwatch();
                sw.Start();

                var attempts = 1;
                bool successGetAllData;

                // A full rebuild retries every 200 ms while the elapsed seconds are under 3. A
                // refresh stops after one pass whatever the result. The assignment inside the
                // condition keeps the result of the last pass.
                while (!(successGetAllData = FillDevList()) && sw.Elapsed.Seconds < 3 && !onlyRefresh)
                {
                    attempts++;
                    Thread.Sleep(200);
                }

                // The outcome is only logged. Devices that stayed unnamed are simply absent from
                // the cache.
                if (successGetAllData)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug($"Список Telvanor HID-устройств заполнен успешно c {attempts} попытки.");
                    }
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn(
                            $"Список Telvanor HID-устройств построен с пропусками, было {attempts} попыток. Т.к. некоторых Telvanor HID-устройств так и не удалось получить описание, то такие устройства были пропущены.");
                    }
                }
            }
        }

        /// <summary>
        /// Описание
        /// </summary>
        private class UsbDescriptor
        {
            /// <summary>
            /// One entry binds a VID and a set of PIDs to a type and subtype. Comment carries a
            /// text note.
            /// </summary>
            public UsbDescriptor(int vid, int[] pids, int type, int subType, string comment)
            {
                VID = vid;
                // A null PID set is rejected here because the lookups call Contains on it.
                PIDs = pids ?? throw new ArgumentNullException(nameof(pids));
                Type = type;
                SubType = subType;
                Comment = comment;
            }

            public int VID { get; }

            public int[] PIDs { get; }

            public int Type { get; }

            public int SubType { get; }

            public string Comment { get; }
        }
    }
}
