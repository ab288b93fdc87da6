using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Provides generic reader model for Apollo reader.
    /// </summary>
    internal class GenericApolloReaderModelProvider : BaseGenericModelProvider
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
            // Checks the arguments up front so a missing factory or provider fails with a clear
            // argument error.
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);

            // An Apollo reader still gets the Aviator reader API here; only the platform tag
            // passed to the generic model marks it as Apollo.
            return new GenericReaderModel(readerApiFactory.CreateAviatorReaderApi(readerName, communicationProvider),
                capabilitiesFactory, ReaderPlatform.Apollo, serialNumber);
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
            // Rejects a null name even though this test never reads it, so every provider has the
            // same precondition.
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));

            // Accepts either of two vendors on the Apollo platform and ignores the reader name, so
            // it only runs after the concrete providers have declined.
            return readerPlatform == ReaderPlatform.Apollo && (vendorName == VendorName.HID || vendorName == VendorName.TORTENIX);
        }
    }
}
