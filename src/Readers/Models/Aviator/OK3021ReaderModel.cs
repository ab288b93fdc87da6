/*
 * Models the 3021 reader with no capabilities of its own. GetCapabilities gives only the base
 * diagnostics and throws NotSupportedException for any other requested interface.
 */
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.Aviator
{
    /// <summary>
    /// The Aviator platform's 3021 reader.
    /// </summary>
    internal class OK3021ReaderModel : BaseReaderModel
    {
        public OK3021ReaderModel(IReaderApi readerApi, IReaderCapabilitiesFactory capabilitiesFactory, string serialNumber)
            : base(readerApi, capabilitiesFactory, ReaderType.OK3021, ReaderPlatform.Aviator, serialNumber)
        {
        }
    }
}
