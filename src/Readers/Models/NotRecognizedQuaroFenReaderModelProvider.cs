using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Provides vendor reader model for not recognized reader.
    /// </summary>
    internal class NotRecognizedQuaroFenReaderModelProvider : BaseGenericModelProvider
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
            // Validates the arguments before creating the reader API.
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);

            // This model gets neither the capabilities factory nor the serial number.
            return new NotRecognizedQuaroFenReaderModel(readerApiFactory.CreateAviatorReaderApi(readerName, communicationProvider));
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
            // The name is needed because it alone identifies the reader here.
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));

            // Applies only when the platform could not be read; the decision then rests on the
            // reader name. The service also calls this directly with Unknown values as its error
            // fallback.
            return readerPlatform == ReaderPlatform.Unknown && IsQuaroFenReader(readerName);
        }
    }
}
