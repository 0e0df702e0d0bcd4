/*
 * Checks that USBDeviceInfo reads vendor and product numbers from a PnP id, that infos compare
 * equal by PnP id alone, and that USBManager.Register refuses a type that is not a device.
 */
using System;
using ElreVan;
using Xunit;

namespace ElreVan.Tests
{
    public class USBManagerTests
    {
        [Fact]
        public void ReadsVendorAndProductFromPnpId()
        {
            // The hex after VID_ and PID_ is parsed, so 047D gives 0x047D, which is 1149.
            var receiver = new USBDeviceInfo(@"USB\VID_047D&PID_8036\6&2A1B3C4D&0&1", "USB Input Device");
            Assert.Equal(0x047D, receiver.VID);
            Assert.Equal(0x8036, receiver.PID);
            Assert.Equal("047D:8036", receiver.ID);

            var lower_case = new USBDeviceInfo(@"USB\VID_04ab&PID_80cd\1", "");
            // Lower-case hex digits are expected back in upper case.
            Assert.Equal("04AB:80CD", lower_case.ID);

            // With no VID_ or PID_ field, both numbers fall back to -1.
            var hub = new USBDeviceInfo(@"USB\ROOT_HUB30\4&1A2B3C&0&0", "Root hub");
            Assert.Equal(-1, hub.VID);
            Assert.Equal(-1, hub.PID);
        }

        [Fact]
        public void InfosWithTheSamePnpIdAreOneDevice()
        {
            var first = new USBDeviceInfo(@"USB\VID_047D&PID_8036\6&2A1B3C4D&0&1", "a");
            var again = new USBDeviceInfo(@"USB\VID_047D&PID_8036\6&2A1B3C4D&0&1", "b");
            // Same vendor and product but a different last segment, so this is a distinct device.
            var other_port = new USBDeviceInfo(@"USB\VID_047D&PID_8036\6&2A1B3C4D&0&2", "a");

            Assert.True(first.Equals(again));
            Assert.Equal(first.GetHashCode(), again.GetHashCode());
            Assert.False(first.Equals(other_port));

            var manager = new USBManager();
            // The lookup uses a different but equal instance, showing that device_list finds keys
            // by PnP id equality.
            manager.device_list.Add(first, null);
            Assert.True(manager.device_list.ContainsKey(again));
        }

        [Fact]
        public void RegistersOnlyUSBDeviceTypes()
        {
            var manager = new USBManager();
            // Register answers 0 for an accepted device type and -1 for string.
            Assert.Equal(0, manager.Register(new Tuple<int, int>(0x047D, 0x8036), typeof(UltimateReceiver)));
            Assert.Equal(-1, manager.Register(new Tuple<int, int>(0x047D, 0x8037), typeof(string)));
        }
    }
}
