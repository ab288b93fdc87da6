using System;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.HumanInterfaceDevice
{
    /// <inheritdoc />
    public class DeviceStateChangeEventArgs: EventArgs
    {
        /// <summary>
        /// The newly found HID device
        /// </summary>
        public IDevice Device { get; }

        /// <summary>
        /// The state of the device
        /// <see cref="DeviceState"/>
        /// </summary>
        public DeviceState State { get; }

        /// <inheritdoc />
        public DeviceStateChangeEventArgs(IDevice device, DeviceState state)
        {
            // A device is required, while the state is any DeviceState value.
            Device = device ?? throw new ArgumentNullException(nameof(device));
            State = state;
        }
    }
}
