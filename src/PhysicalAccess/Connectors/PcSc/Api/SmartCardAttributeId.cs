namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    /// <summary>
    /// PC/SC reader attribute ids: the attribute class in the high word, the tag in the low word.
    /// </summary>
    internal enum SmartCardAttributeId : uint
    {
        VendorName = 0x00010100,
        VendorInterfaceDeviceType = 0x00010101,
        VendorInterfaceDeviceVersion = 0x00010102,
        VendorInterfaceDeviceSerialNumber = 0x00010103,
        ChannelId = 0x00020110,
        CurrentProtocolType = 0x00080201,
        AtrString = 0x00090303,
        DeviceFriendlyName = 0x7FFF0003,
        DeviceSystemName = 0x7FFF0004
    }
}
