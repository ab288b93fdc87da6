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
    /// Provides reader model for D323 reader.
    /// </summary>
    internal class D323SmartcardReaderModelProvider : BaseConcreteModelProvider
    {
        /// <summary>
        /// Matched as a substring of the PC/SC reader name, ignoring case, so any reader whose name
        /// merely contains these four characters qualifies.
        /// </summary>
        private const string D323Name = "D323";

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
            // Runs the shared argument checks before the factory is touched, so a null argument
            // fails here rather than inside reader API construction.
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);

            // The D323 is driven through the Aviator reader API even though its vendor is Fujitsu;
            // the serial number is passed through unchanged and may be empty.
            return new D323SmartcardReaderModel(readerApiFactory.CreateAviatorReaderApi(readerName, communicationProvider), capabilitiesFactory, serialNumber);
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
            // Throws on a null name because the name check below calls Contains on it.
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));

            // All three conditions must hold: vendor, platform and name. A Fujitsu reader on
            // another platform falls through to the other providers.
            return vendorName == VendorName.Fujitsu && readerPlatform == ReaderPlatform.Aviator &&
                   readerName.Contains(D323Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
