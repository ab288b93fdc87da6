namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests
{
    /// <summary>
    /// The reader's configuration and information items, by their number in the command set.
    /// </summary>
    internal enum ReaderItem : byte
    {
        ProductPlatform = 0x01,
        SerialNumber = 0x02,
        ProductName = 0x03,
        Iso14443AEnable = 0x10,
        Iso14443BEnable = 0x11,
        Iso15693Enable = 0x12,
        FeliCaEnable = 0x13,
        IClass14443BEnable = 0x14,
        IClass15693Enable = 0x15,
        ProxEnable = 0x16,
        ConfigCardsEnable = 0x17,
        BleEnable = 0x18
    }
}
