/*
 * Uploads a configuration to an Apollo reader. The channel is opened, the data is streamed between
 * the start and finish upgrade calls, and the channel is closed whether the upload succeeds or
 * fails. The single phase's progress is reported as both phase and total progress. A PC/SC failure
 * at finish that matches a transaction error is logged as a warning and treated as success; other
 * failures become ReaderUpdateException.
 */
using System;
using System.IO;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManagers.Base;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using NLog;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManagers.Implementations.Apollo
{
    internal class ConfigurationUpdateManager : BaseApolloUpdateManager, IConfigurationUpdateManager
    {
        private readonly ILogger _logger;

        public ConfigurationUpdateManager(IReadersService readersService, IDiagnosticLogger diagnosticLogger) : base(readersService, diagnosticLogger)
        {
            _logger = diagnosticLogger.GetLogger<ConfigurationUpdateManager>();
        }

        public void UpgradeConfiguration(IReaderModel readerModel, Stream source, CancellationToken cancellationToken, IActionProgress progressReporter)
        {
            _logger.Info($"Configuration update procedure started - reader: {readerModel.Name}");
            var progress = PrepareProgressCallback(progressReporter);
            var baseReaderModel = readerModel as BaseReaderModel;
            // A model that is not a BaseReaderModel fails before any communication, so there is no
            // channel to close.
            if (baseReaderModel == null)
            {
                throw new ReaderUpdateException("Unsupported reader model");
            }
            try
            {
                progressReporter.ReportPhaseStarted(UpdatePhase.Configuration);
                OpenCommunicationChannel(baseReaderModel);
                StartUpgradeProcedure(baseReaderModel);
                LoadUpgradeData(baseReaderModel, source, cancellationToken, progress);
                // Only the finish call gets this narrower handler; the same errors during start or
                // load still fail the update.
                try
                {
                    FinishUpgradeProcedure(baseReaderModel, UpgradeType.Configuration);
                }
                catch (PcScException exception) when (exception.ErrorCode == 31 || exception.PcScError == PcScError.ScardENotTransacted)
                {
                    // The reader can restart before the PCSC communication provider is able to end the transaction
                    // No extrenal SCardEndTransaction is needed in this case.
                    _logger.Warn($"An error occured while finishing configuration upgrade procedure: {exception.Message}");
                }
            }
            catch (ReaderUpdateException exception)
            {
                _logger.Error($"Configuration update procedure failed - reason: {exception.Message}");
                throw;
            }
            catch (Exception exception)
            {
                _logger.Error($"Configuration update procedure failed - reason: {exception.Message}");
                // As in the firmware update, other exception types are wrapped so callers only
                // catch ReaderUpdateException.
                throw new ReaderUpdateException(exception.Message, exception);
            }
            finally
            {
                CloseCommunicationChannel(baseReaderModel);
            }
            _logger.Info($"Configuration update procedure finished successfully - reader: {readerModel.Name}");
        }

        private static Progress<PercentageProgress<long>> PrepareProgressCallback(IActionProgress progressReporter)
        {
            return new Progress<PercentageProgress<long>>(progress =>
            {
                progressReporter.ReportPhaseProgress(UpdatePhase.Configuration, progress);
                // With a single phase, the phase percentage is also the total, so the same value
                // goes to both.
                progressReporter.ReportTotalProgress(progress);
            });
        }
    }
}
