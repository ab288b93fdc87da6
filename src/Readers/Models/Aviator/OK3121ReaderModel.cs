/*
 * Models the 3121 reader with no capabilities of its own. GetCapabilities gives only the base
 * diagnostics and throws NotSupportedException for any other requested interface.
 */
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.Aviator
{
    /// <summary>
    /// The Aviator platform's 3121 reader.
    /// </summary>
    internal class OK3121ReaderModel : BaseReaderModel
    {
        public OK3121ReaderModel(IReaderApi readerApi, IReaderCapabilitiesFactory capabilitiesFactory, string serialNumber)
            : base(readerApi, capabilitiesFactory, ReaderType.OK3121, ReaderPlatform.Aviator, serialNumber)
        {
        }
    }
}
