using System;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.HumanInterfaceDevice;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Interop;

namespace QuaroFen.Tortenix.Workbench.Core
{
    /// <summary>
    /// The library's entry: creates its services and hands out what a caller uses. Disposing it
    /// stops what it started.
    /// </summary>
    public sealed class WorkbenchCore : IDisposable
    {
        private readonly TrackingStrategy _hidTracking;

        public WorkbenchCore()
        {
            _hidTracking = new LinuxHidTrackingStrategy(new DeviceFactory(new AppEnvironmentInformationProvider()));
        }

        /// <summary>
        /// A HID device arrived or left, while tracking runs.
        /// </summary>
        public event EventHandler<DeviceStateChangeEventArgs> HidDeviceStateChanged
        {
            add => _hidTracking.DeviceStateChanged += value;
            remove => _hidTracking.DeviceStateChanged -= value;
        }

        public void StartHidTracking() => _hidTracking.Start();

        public void StopHidTracking() => _hidTracking.Stop();

        public void Dispose()
        {
            _hidTracking.Stop();
        }
    }
}
