/*
 * Models an unsupported reader with no capabilities factory, so every GetCapabilities call throws
 * NotSupportedException. Connection calls still pass through to its reader API.
 */
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// A reader this library does not support.
    /// </summary>
    internal class NotSupportedReaderModel : BaseReaderModel
    {
        public NotSupportedReaderModel(IReaderApi readerApi)
            : base(readerApi, null, ReaderType.NotSupported, ReaderPlatform.Unknown, string.Empty)
        {
        }
    }
}
