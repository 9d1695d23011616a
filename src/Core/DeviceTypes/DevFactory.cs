/*
 * Keeps one DevicesCollection shared through a single instance whose constructor is private.
 */
namespace Core.DeviceTypes
{
    /// <summary>
    /// Единственный каталог устройств приложения.
    /// </summary>
    public class DevFactory
    {
        private readonly DevicesCollection devicesCollection = new DevicesCollection();

        private DevFactory()
        {
        }

        public static DevFactory Instance { get; } = new DevFactory();

        public DevicesCollection GetDevicesCollection()
        {
            // Each call returns the same collection, so every caller reads one shared catalogue.
            return devicesCollection;
        }
    }
}
