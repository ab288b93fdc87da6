/*
 * Declares the two steps every model provider carries out: a quick applicability test, then
 * building the model. It also shares the argument check that model building starts with.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses
{
    /// <summary>
    /// What concrete and generic model providers share.
    /// </summary>
    internal abstract class BaseModelProvider
    {
        public abstract BaseReaderModel GetModel(string readerName, string serialNumber, ICommunicationProvider communicationProvider, IReaderApisFactory readerApiFactory, IReaderCapabilitiesFactory capabilitiesFactory);

        public abstract bool IsApplicable(VendorName vendorName, ReaderPlatform readerPlatform, string readerName, ICommunicationProvider communicationProvider);

        /// <summary>
        /// Throws on the first null among the reader name, the communication provider and the two
        /// factories. The serial number is not checked, since the models store a null one as an
        /// empty string.
        /// </summary>
        protected void ValidateArguments(string readerName, ICommunicationProvider communicationProvider, IReaderApisFactory readerApiFactory, IReaderCapabilitiesFactory capabilitiesFactory)
        {
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));
            ThrowIf.ArgumentIsNull(communicationProvider, nameof(communicationProvider));
            ThrowIf.ArgumentIsNull(readerApiFactory, nameof(readerApiFactory));
            ThrowIf.ArgumentIsNull(capabilitiesFactory, nameof(capabilitiesFactory));
        }
    }
}
