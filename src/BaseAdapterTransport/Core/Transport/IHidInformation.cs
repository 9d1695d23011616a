/*
 * Read-only HID device identity: product string plus vendor, product and version numbers.
 */
namespace BaseAdapterTransport.Core.Transport
{
    public interface IHidInformation
    {
        string ProductString { get; }
        int VendorId { get; }
        int ProductId { get; }
        int Version { get; }
    }
}
