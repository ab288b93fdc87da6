using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Provides generic reader model for Xchip reader.
    /// </summary>
    internal class GenericXchipReaderModelProvider : BaseGenericModelProvider
    {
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
            // Validates the arguments before any device access is attempted.
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);

            // The Aviator reader API is used for this platform too; only the platform tag differs.
            return new GenericReaderModel(readerApiFactory.CreateAviatorReaderApi(readerName, communicationProvider),
                capabilitiesFactory, ReaderPlatform.XChip, serialNumber);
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
            // Keeps the common null-name precondition though the decision below does not use the
            // name.
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));

            // Requires the platform to be Unknown, so a reader that reported Aviator or Apollo is
            // never taken as Xchip even if its vendor matches.
            return readerPlatform == ReaderPlatform.Unknown && IsXchipReader(vendorName);
        }
    }
}
