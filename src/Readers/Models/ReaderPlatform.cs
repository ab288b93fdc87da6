namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// The reader's hardware platform, as its platform item names it.
    /// </summary>
    internal enum ReaderPlatform
    {
        Unknown,
        Aviator,
        Apollo,
        XChip
    }
}
