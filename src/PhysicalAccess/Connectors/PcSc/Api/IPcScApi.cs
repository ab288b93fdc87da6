namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    /// <summary>
    /// A platform's whole PC/SC library: the context calls and the card handle calls.
    /// </summary>
    internal interface IPcScApi : IPcScResourceManagerApi, IPcScConnectionApi
    {
    }
}
