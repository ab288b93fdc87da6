using System;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Aviator;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Provides reader model for Generic SC reader.
    /// </summary>
    internal class GenericSCReaderModelProvider : BaseConcreteModelProvider
    {
        /// <summary>
        /// Compared as a case-insensitive substring, so reader names with suffixes such as an index
        /// still match.
        /// </summary>
        private const string GenericReaderName = "Generic USB Smart Card Reader";

        /// <summary>
        /// Constructs reader model for a reader of interest.
        /// </summary>
        /// <param name="readerName">The name of a reader.</param>
        /// <param name="communicationProvider">The pcsc layer provider.</param>
        /// <param name="readerApiFactory">The reader API factory.</param>
        /// <param name="capabilitiesFactory">The capabilities factory.</param>
        /// <returns>The model of reader of interest.</returns>
        public override BaseReaderModel GetModel(string readerName, string serialNumber, ICommunicationProvider communicationProvider, IReaderApisFactory readerApiFactory, IReaderCapabilitiesFactory capabilitiesFactory)
        {
            // Shared argument checks; a failure throws, and the service logs it and moves on to
            // the next provider.
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);
            // Builds the dedicated model on the Aviator reader API and carries the serial number
            // through as given.
            return new GenericSCReaderModel(readerApiFactory.CreateAviatorReaderApi(readerName, communicationProvider), capabilitiesFactory, serialNumber);
        }

        /// <summary>
        /// Detects whether this provider is applicable for reader of interest.
        /// </summary>
        /// <param name="vendorName">The name of a vendor.</param>
        /// <param name="readerPlatform">The platform of reader.</param>
        /// <param name="readerName">The name of a reader.</param>
        /// <param name="communicationProvider">The pcsc layer provider.</param>
        /// <returns>true when this provider is fit for specified reader; false otherwise.</returns>
        public override bool IsApplicable(VendorName vendorName, ReaderPlatform readerPlatform, string readerName, ICommunicationProvider communicationProvider)
        {
            // The name is required because it is searched below.
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));
            // Overlaps with the OK3x21 and OK5022 checks in vendor and platform, so the reader
            // name is the only thing that tells these providers apart.
            return vendorName == VendorName.HID && readerPlatform == ReaderPlatform.Aviator
                && readerName.Contains(GenericReaderName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
