/*
 * Models the generic USB smart card reader with no capabilities of its own. GetCapabilities gives
 * only the base diagnostics and throws NotSupportedException for any other interface.
 */
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.Aviator
{
    /// <summary>
    /// The Aviator platform's generic USB smart card reader.
    /// </summary>
    internal class GenericSCReaderModel : BaseReaderModel
    {
        public GenericSCReaderModel(IReaderApi readerApi, IReaderCapabilitiesFactory capabilitiesFactory, string serialNumber)
            : base(readerApi, capabilitiesFactory, ReaderType.GenericSmartCard, ReaderPlatform.Aviator, serialNumber)
        {
        }
    }
}
