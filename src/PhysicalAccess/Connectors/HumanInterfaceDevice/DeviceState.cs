/*
 * Whether a HID device appeared in or vanished from a poll.
 */
namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.HumanInterfaceDevice
{
    public enum DeviceState
    {
        Connected,
        Disconnected
    }
}
