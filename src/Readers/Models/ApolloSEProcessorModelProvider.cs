/*
 * Recognizes the SE processor slot of a ReaderPlatform.Apollo reader from either allowed vendor by
 * the ending of its name. It then builds that slot's model over an Apollo reader API.
 */
using System;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Apollo;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Provides the model of an Apollo reader's SE processor slot, named after its reader.
    /// </summary>
    internal class ApolloSEProcessorModelProvider : BaseConcreteModelProvider
    {
        /// <summary>
        /// The leading space is part of the match, so "Desk SE Processor" qualifies and "DeskSE
        /// Processor" does not.
        /// </summary>
        private const string SEProcessorSuffix = " SE Processor";

        public override BaseReaderModel GetModel(string readerName, string serialNumber, ICommunicationProvider communicationProvider, IReaderApisFactory readerApiFactory, IReaderCapabilitiesFactory capabilitiesFactory)
        {
            // Every argument except the serial number is checked; the serial number is passed on
            // as given.
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);

            return new ApolloSEProcessor(readerApiFactory.CreateApolloReaderApi(readerName, communicationProvider), capabilitiesFactory, serialNumber);
        }

        public override bool IsApplicable(VendorName vendorName, ReaderPlatform readerPlatform, string readerName, ICommunicationProvider communicationProvider)
        {
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));

            // All three conditions must hold. The suffix test ignores case, so a name ending in "
            // se processor" also matches.
            return readerPlatform == ReaderPlatform.Apollo && (vendorName == VendorName.HID || vendorName == VendorName.TORTENIX)
                && readerName.EndsWith(SEProcessorSuffix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
