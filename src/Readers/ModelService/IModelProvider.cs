/*
 * Lets the model service pick a provider through IsApplicable, by vendor, platform and reader
 * name. The chosen provider then builds the reader's model from a reader API factory and a
 * capabilities factory.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.ModelService
{
    /// <summary>
    /// Decides whether it knows a reader, and builds its model.
    /// </summary>
    internal interface IModelProvider
    {
        bool IsApplicable(VendorName vendorName, ReaderPlatform readerPlatform, string readerName, ICommunicationProvider communicationProvider);

        /// <summary>
        /// The serial number may be null; the shown models store a null serial number as an empty
        /// string.
        /// </summary>
        BaseReaderModel GetModel(string readerName, string serialNumber, ICommunicationProvider communicationProvider, IReaderApisFactory readerApiFactory, IReaderCapabilitiesFactory capabilitiesFactory);
    }
}
