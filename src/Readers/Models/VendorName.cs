namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Reader vendors; the names are matched against the vendor name attribute, so their spelling
    /// counts.
    /// </summary>
    internal enum VendorName
    {
        Unknown,
        HID,
        TORTENIX,
        Cherry,
        Fujitsu
    }
}
