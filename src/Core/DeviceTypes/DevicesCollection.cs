using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;

namespace Core.DeviceTypes
{
    /// <summary>
    /// Каталог устройств по типу и подтипу, из файла Devices.txt, вложенного в сборку.
    /// </summary>
    public class DevicesCollection
    {
        // The name of every type and subtype the catalogue does not hold.
        private const string unknownDeviceName = "Неизвестное устройство";

        private const string resourceName = "Core.DeviceTypes.Devices.txt";

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Lazy<Dictionary<Tuple<int, int>, DeviceDescription>> catalogue =
            new Lazy<Dictionary<Tuple<int, int>, DeviceDescription>>(Read);

        /// <summary>
        /// The description for the type and subtype; never null: an unknown pair gets the name
        /// "Неизвестное устройство".
        /// </summary>
        public DeviceDescription GetDeviceDescription(int type, int subType)
        {
            return catalogue.Value.TryGetValue(Tuple.Create(type, subType), out var description)
                ? description
                : new DeviceDescription(type, subType, unknownDeviceName, LocKeyFor(type, subType));
        }

        private static string LocKeyFor(int type, int subType)
        {
            return $"@+Device.{type}.{subType}";
        }

        /// <summary>
        /// Lines "type;subtype;name"; empty lines and lines starting with '#' are skipped.
        /// </summary>
        private static Dictionary<Tuple<int, int>, DeviceDescription> Read()
        {
            var result = new Dictionary<Tuple<int, int>, DeviceDescription>();
            using (var stream = typeof(DevicesCollection).Assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream ?? throw new InvalidOperationException(resourceName), Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    var fields = line.Split(new[] { ';' }, 3);
                    var type = int.Parse(fields[0]);
                    var subType = int.Parse(fields[1]);
                    result[Tuple.Create(type, subType)] = new DeviceDescription(type, subType, fields[2].Trim(), LocKeyFor(type, subType));
                }
            }

            log.Debug($"Каталог устройств: {result.Count} записей");
            return result;
        }
    }
}
