namespace QuaroFen.Tortenix.Workbench.Core.Cards.Capabilities
{
    /// <summary>
    /// No applet is queried yet, so the factory has nothing to create.
    /// </summary>
    internal class CardCapabilitiesFactory : ICardCapabilitiesFactory
    {
    }
}
