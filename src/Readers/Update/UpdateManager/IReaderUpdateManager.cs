/*
 * Common base for update managers: callers can ask whether a given reader model is supported.
 */
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager
{
    internal interface IReaderUpdateManager
    {
        bool IsReaderModelSupported(IReaderModel readerModel);
    }
}
