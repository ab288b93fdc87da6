namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    /// <summary>
    /// PC/SC share modes: Direct talks to the reader itself, with or without a card.
    /// </summary>
    internal enum AccessMode : uint
    {
        Exclusive = 1,
        Shared = 2,
        Direct = 3
    }
}
