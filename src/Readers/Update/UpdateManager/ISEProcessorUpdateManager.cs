/*
 * Update manager for the SE processor. It takes the reader model, a protocols state, separate
 * firmware and assemblies streams, a cancellation token and a progress reporter.
 */
using System.IO;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager
{
    internal interface ISEProcessorUpdateManager : IReaderUpdateManager
    {
        void UpdateSEProcessor(IReaderModel readerModel, ProtocolsState protocolsState, Stream firmwareSource, Stream assembliesSource, CancellationToken cancellationToken,
            IActionProgress progressReporter);
    }
}
