namespace QuaroFen.Tortenix.Workbench.Core.Cards.Capabilities
{
    /// <summary>
    /// Determines the applets a card supports; identifiable card models keep it for that.
    /// </summary>
    internal interface ICardCapabilitiesFactory
    {
    }
}
