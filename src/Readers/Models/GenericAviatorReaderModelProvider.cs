using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Provides generic reader model for Aviator reader.
    /// </summary>
    internal class GenericAviatorReaderModelProvider : BaseGenericModelProvider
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
            // Validates the arguments before building the reader API so that null inputs fail
            // early.
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);

            // The generic model gets the Aviator platform tag and the serial number, which may be
            // empty if reading it failed.
            return new GenericReaderModel(readerApiFactory.CreateAviatorReaderApi(readerName, communicationProvider),
                capabilitiesFactory, ReaderPlatform.Aviator, serialNumber);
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
            // Kept for the shared precondition; the name is not used in the decision below.
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));

            // Matches any HID reader on the Aviator platform. Because generic providers are tried
            // only after the concrete ones, specific HID Aviator readers such as OK5022 are
            // claimed first.
            return readerPlatform == ReaderPlatform.Aviator && vendorName == VendorName.HID;
        }
    }
}
