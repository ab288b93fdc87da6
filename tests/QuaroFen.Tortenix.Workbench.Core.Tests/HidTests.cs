using System.Collections.Generic;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.HumanInterfaceDevice;
using QuaroFen.Tortenix.Workbench.Core.Stubs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Interop;
using Xunit;

namespace QuaroFen.Tortenix.Workbench.Core.Tests
{
    public class HidTests
    {
        private readonly DeviceFactory _factory = new DeviceFactory(new AppEnvironmentInformationProvider());

        [Fact]
        public void DeviceReadsAndWritesReports()
        {
            var standIn = new StandInHidDevice("/dev/hidraw7", "HID", "TORTENIX 5127 Mini", "SN42");
            var device = _factory.Create(standIn);

            Assert.Equal("HID", device.GetManufacturer());
            Assert.Equal("TORTENIX 5127 Mini", device.GetProductName());
            Assert.Equal("SN42", device.GetSerialNumber());

            Assert.True(device.SetFeature(new byte[] { 0x02, 0x11, 0x22, 0x33 }));
            var buffer = new byte[] { 0x02, 0, 0, 0 };
            Assert.True(device.GetFeature(ref buffer));
            Assert.Equal(new byte[] { 0x02, 0x11, 0x22, 0x33 }, buffer);

            Assert.True(device.Write(new byte[] { 0x00, 0xAA }));
            Assert.Equal(new byte[] { 0x00, 0xAA }, Assert.Single(standIn.OutputReports));
        }

        [Fact]
        public void FailingDeviceGivesNullAndFalse()
        {
            var device = _factory.Create(new StandInHidDevice("/dev/hidraw8", "HID", "TORTENIX", "SN1") { Failing = true });
            var buffer = new byte[] { 0x01, 0 };

            Assert.Null(device.GetManufacturer());
            Assert.Null(device.GetSerialNumber());
            Assert.False(device.SetFeature(new byte[] { 0x01, 0x02 }));
            Assert.False(device.GetFeature(ref buffer));
            Assert.False(device.Write(new byte[] { 0x00 }));
        }

        [Fact]
        public void WrappersAreEqualBySerialNumber()
        {
            var first = _factory.Create(new StandInHidDevice("/dev/hidraw1", "HID", "TORTENIX", "SN1"));
            var samePhysical = _factory.Create(new StandInHidDevice("/dev/hidraw2", "HID", "TORTENIX", "SN1"));
            var other = _factory.Create(new StandInHidDevice("/dev/hidraw1", "HID", "TORTENIX", "SN2"));

            // Different paths with one serial number compare equal and hash alike, while one path
            // with two serial numbers does not.
            Assert.Equal(first, samePhysical);
            Assert.Equal(first.GetHashCode(), samePhysical.GetHashCode());
            Assert.NotEqual(first, other);
        }

        [Fact]
        public void TrackingReportsArrivalsAndRemovals()
        {
            var tracking = new LinuxHidTrackingStrategy(_factory);
            var events = new List<DeviceStateChangeEventArgs>();
            tracking.DeviceStateChanged += (_, e) => events.Add(e);
            var a = _factory.Create(new StandInHidDevice("/dev/hidraw1", "HID", "TORTENIX", "SN1"));
            var b = _factory.Create(new StandInHidDevice("/dev/hidraw2", "HID", "TORTENIX", "SN2"));

            tracking.Update(new[] { a });
            Assert.Equal(DeviceState.Connected, Assert.Single(events).State);

            events.Clear();
            // A new wrapper with the same serial number counts as the device already present, so
            // no event is raised.
            tracking.Update(new[] { _factory.Create(new StandInHidDevice("/dev/hidraw1", "HID", "TORTENIX", "SN1")) });
            Assert.Empty(events);

            // Replacing a with b reports the removal of a first, then the arrival of b.
            tracking.Update(new[] { b });
            Assert.Collection(events,
                e => Assert.Equal((a, DeviceState.Disconnected), (e.Device, e.State)),
                e => Assert.Equal((b, DeviceState.Connected), (e.Device, e.State)));
        }

        [Fact]
        public void TrackingFromTheEntryRunsUntilStopped()
        {
            // The using declaration disposes the core at the end, which stops tracking and the
            // readers service as well.
            using var core = new WorkbenchCore();
            var events = 0;
            core.HidDeviceStateChanged += (_, _) => Interlocked.Increment(ref events);

            core.StartHidTracking();
            // The 600 ms pause gives the tracking polls time to run while tracking is started.
            Thread.Sleep(600);
            core.StopHidTracking();

            // No HID device exists on this machine, so the polls found nothing to report.
            Assert.Equal(0, events);
        }
    }
}
