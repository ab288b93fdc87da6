namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    /// <summary>
    /// What happens to the card when a connection ends or is renewed.
    /// </summary>
    internal enum CardAction : uint
    {
        Leave = 0,
        Reset = 1,
        Unpower = 2,
        Eject = 3
    }
}
