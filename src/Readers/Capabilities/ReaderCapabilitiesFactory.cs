/*
 * Builds capability objects over a given reader API. The diagnostics object gets the caller's
 * retry settings, while the polling and BLE interfaces both come from the Apollo configuration
 * class.
 */
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities
{
    internal class ReaderCapabilitiesFactory : IReaderCapabilitiesFactory
    {
        public ICommonDiagnosticReaderCapabilities CreateCommonDiagnosticReaderCapabilities(IReaderApi readerApi, int retries, int retryDelayMs)
        {
            return new CommonDiagnosticReaderCapabilities(readerApi, retries, retryDelayMs);
        }

        public IContactlessPollingConfigurationCapabilities CreateContactlessPollingConfigurationCapabilities(IReaderApi readerApi)
        {
            return new ApolloConfigurationCapabilities(readerApi);
        }

        public IBleCapabilities CreateBleCapabilities(IReaderApi readerApi)
        {
            // This is a new instance, separate from the polling one; neither holds cached values,
            // so both see the same device items.
            return new ApolloConfigurationCapabilities(readerApi);
        }
    }
}
