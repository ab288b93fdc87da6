/*
 * Models the 5022 reader with no capabilities of its own. GetCapabilities gives only the base
 * diagnostics and throws NotSupportedException for any other requested interface.
 */
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.Aviator
{
    /// <summary>
    /// The Aviator platform's 5022 reader.
    /// </summary>
    internal class OK5022ReaderModel : BaseReaderModel
    {
        public OK5022ReaderModel(IReaderApi readerApi, IReaderCapabilitiesFactory capabilitiesFactory, string serialNumber)
            : base(readerApi, capabilitiesFactory, ReaderType.OK5022, ReaderPlatform.Aviator, serialNumber)
        {
        }
    }
}
