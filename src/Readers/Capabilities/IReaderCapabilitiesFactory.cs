using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities
{
    /// <summary>
    /// Creates what a reader can do, over its reader API.
    /// </summary>
    internal interface IReaderCapabilitiesFactory
    {
        /// <summary>
        /// A failing read is tried again up to <paramref name="retries"/> times, <paramref name="retryDelayMs"/> apart.
        /// </summary>
        ICommonDiagnosticReaderCapabilities CreateCommonDiagnosticReaderCapabilities(IReaderApi readerApi, int retries, int retryDelayMs);

        IContactlessPollingConfigurationCapabilities CreateContactlessPollingConfigurationCapabilities(IReaderApi readerApi);

        IBleCapabilities CreateBleCapabilities(IReaderApi readerApi);
    }
}
