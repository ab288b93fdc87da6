/*
 * Update manager that applies a custom configuration from a stream to a reader model, taking a
 * cancellation token and reporting progress through the given reporter.
 */
using System.IO;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager
{
    internal interface ICustomConfigurationUpdateManager : IReaderUpdateManager
    {
        void UpdateCustomConfiguration(IReaderModel readerModel, Stream source, CancellationToken cancellationToken, IActionProgress progressReporter);
    }
}
