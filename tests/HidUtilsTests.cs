/*
 * Checks USB adapter discovery through UsbAdapterUtils. With nothing attached, enumeration is
 * empty and a lookup by name gives null. A table of vendor and product id pairs, with an optional
 * product string, is checked against the expected known flag, type and subtype.
 */
using HidUtils;
using Xunit;

namespace EmbeddedHardwareRobotics.Tests
{
    public class HidUtilsTests
    {
        [Fact]
        public void EnumListsNoAdapterWhenNoneIsAttached()
        {
            Assert.Empty(UsbAdapterUtils.Enum());
            // A failed lookup must also leave the out device name null, not just return null.
            Assert.Null(UsbAdapterUtils.GetHidDeviceByName("Telvanor RR-PRO SN1", out var deviceName, out var productName));
            Assert.Null(deviceName);
        }

        /// <summary>
        /// For the same pair 0x04D8/0x3F, one product string gives subtype 0 and another gives -1,
        /// so the string takes part in the match. Unknown pairs report false with type and subtype
        /// 0.
        /// </summary>
        [Theory]
        [InlineData(0x2BA9, 0x01, "", true, 22, 5)]
        [InlineData(0x04D8, 0x3F, "RR-PRO", true, 0x80, 0)]
        [InlineData(0x04D8, 0x3F, "RR-PRO2", true, 0x80, -1)]
        [InlineData(0x2BA9, 0x00, "RR-PROisp.UMT", true, 0x80, 1)]
        [InlineData(0x2BA9, 0x00, "Tablo-RR-PRO v2", true, 0x80, 3)]
        [InlineData(0x2BA9, 0x00, "RR-PRO", true, 0x80, 0)]
        [InlineData(0x2BA9, 0x7F, "", false, 0, 0)]
        [InlineData(0x1234, 0x01, "", false, 0, 0)]
        public void VidPidMapsToTypeAndSubtype(int vid, int pid, string product, bool known, int type, int subType)
        {
            Assert.Equal(known, UsbAdapterUtils.TryGetDevTypeAndSubtypeForUSBVidPid(vid, pid, product, out var foundType, out var foundSubType));
            Assert.Equal(type, foundType);
            Assert.Equal(subType, foundSubType);
        }
    }
}
