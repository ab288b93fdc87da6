/*
 * Creates a fresh API instance and a new system-scope context on every call, so each caller gets a
 * context of its own that it must dispose; a failed establishment surfaces as the context
 * constructor's exception.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.ResourceManager
{
    /// <summary>
    /// Establishes a new context over the platform's PC/SC library on every call.
    /// </summary>
    internal class SmartCardResourceManagerContextFactory : IFactory<ISmartCardResourceManagerContext>
    {
        private readonly IFactory<IPcScApi> _apiFactory;

        public SmartCardResourceManagerContextFactory(IFactory<IPcScApi> apiFactory)
        {
            _apiFactory = apiFactory;
        }

        public ISmartCardResourceManagerContext Create()
        {
            return new SmartCardResourceManagerContext(_apiFactory.Create());
        }
    }
}
