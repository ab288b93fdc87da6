using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// A reader of this maker whose model could not be told.
    /// </summary>
    internal class NotRecognizedQuaroFenReaderModel : BaseReaderModel
    {
        public NotRecognizedQuaroFenReaderModel(IReaderApi readerApi)
            : base(readerApi, null, ReaderType.NotRecognized, ReaderPlatform.Unknown, string.Empty)
        {
        }
    }
}
