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
    /// Provides model - OK5022 reader.
    /// </summary>
    internal class OK5022ReaderModelProvider : BaseConcreteModelProvider
    {
        /// <summary>
        /// Matched as a substring of the reader name, ignoring case.
        /// </summary>
        private const string OK5022Name = "5022";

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
            // Runs the shared argument checks before any reader API is created.
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);

            // Built on the Aviator reader API; the serial number is passed through and may be
            // empty.
            return new OK5022ReaderModel(readerApiFactory.CreateAviatorReaderApi(readerName, communicationProvider), capabilitiesFactory, serialNumber);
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
            // Throws on a null name because the name is searched below.
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));

            // Requires HID, Aviator and the name pattern all at once; otherwise the generic
            // Aviator provider may claim the reader later.
            return vendorName == VendorName.HID && readerPlatform == ReaderPlatform.Aviator && readerName.Contains(OK5022Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
