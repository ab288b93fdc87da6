/*
 * Adds the polling and BLE capabilities on top of the base model's diagnostics. Each one is built
 * on request through the shared capabilities factory.
 */
using System;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.Apollo.BaseClasses
{
    /// <summary>
    /// An Apollo platform reader: it can be updated, and it has contactless polling and BLE
    /// settings.
    /// </summary>
    internal class CommonApolloReaderModel : BaseReaderModel
    {
        public CommonApolloReaderModel(IReaderApi readerApi, IReaderCapabilitiesFactory capabilitiesFactory, ReaderType type, string serialNumber)
            : base(readerApi, capabilitiesFactory, type, ReaderPlatform.Apollo, serialNumber)
        {
        }

        /// <summary>
        /// Every call builds a new capability object. Any type not matched here falls through to
        /// the base, which knows only the diagnostic interface and returns null for anything else.
        /// </summary>
        protected override object CreateCapabilities(Type capabilities)
        {
            if (capabilities == typeof(IContactlessPollingConfigurationCapabilities))
            {
                return CapabilitiesFactory.CreateContactlessPollingConfigurationCapabilities(ReaderApi);
            }

            return capabilities == typeof(IBleCapabilities)
                ? CapabilitiesFactory.CreateBleCapabilities(ReaderApi)
                : base.CreateCapabilities(capabilities);
        }
    }
}
