/*
 * Replays a text file of hex APDU commands, each paired with its expected response, against an
 * Apollo reader, then applies the settings and restarts the reader. Each pair becomes a custom
 * request whose response must not be an error, and progress follows the source stream's position.
 * Logging from the communication provider is switched off for the whole run. It is switched back
 * on along both exit paths: the early model rejection and the finally block.
 */
using System;
using System.IO;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManagers.Base;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using NLog;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManagers.Implementations.Apollo
{
    internal class CustomConfigurationUpdateManager : BaseApolloUpdateManager, ICustomConfigurationUpdateManager
    {
        private readonly ILogger _logger;

        public CustomConfigurationUpdateManager(IReadersService readersService, IDiagnosticLogger diagnosticLogger) : base(readersService, diagnosticLogger)
        {
            _logger = diagnosticLogger.GetLogger<CustomConfigurationUpdateManager>();
        }

        public void UpdateCustomConfiguration(IReaderModel readerModel, Stream source, CancellationToken cancellationToken, IActionProgress progressReporter)
        {
            // Disabled first, so every later exit must enable it again: the rejection branch below
            // and the finally block each do so.
            DiagnosticLogger.DisableLogger<CommunicationProvider>();
            _logger.Info($"Custom configuration update procedure started - reader: {readerModel.Name}");
            var progress = PrepareProgressCallback(progressReporter);
            var baseReaderModel = readerModel as BaseReaderModel;
            if (baseReaderModel == null)
            {
                DiagnosticLogger.EnableLogger<CommunicationProvider>();
                throw new ReaderUpdateException("Unsupported reader model");
            }
            try
            {
                progressReporter.ReportPhaseStarted(UpdatePhase.CustomCommands);
                // No exclusive access is forced, so without a card the commands go over a direct
                // connection.
                OpenCommunicationChannel(baseReaderModel);
                SendCustomApduCommands(baseReaderModel, source, cancellationToken, progress);
                // Runs only after every pair has passed; a failure or cancellation above skips it.
                ApplySettingsAndRestart(baseReaderModel);
            }
            catch (ReaderUpdateException exception)
            {
                _logger.Error($"Custom configuration update procedure failed - reason: {exception.Message}");
                throw;
            }
            catch (Exception exception)
            {
                _logger.Error($"Custom configuration update procedure failed - reason: {exception.Message}");
                throw new ReaderUpdateException(exception.Message, exception);
            }
            finally
            {
                CloseCommunicationChannel(baseReaderModel);
                // Enabled again after the channel is closed, whichever way the try block ended.
                DiagnosticLogger.EnableLogger<CommunicationProvider>();
            }
            _logger.Info($"Custom configuration update procedure finished successfully - reader: {readerModel.Name}");
        }

        private static Progress<PercentageProgress<long>> PrepareProgressCallback(IActionProgress progressReporter)
        {
            return new Progress<PercentageProgress<long>>(progress =>
            {
                progressReporter.ReportPhaseProgress(UpdatePhase.CustomCommands, progress);
                progressReporter.ReportTotalProgress(progress);
            });
        }

        private void SendCustomApduCommands(BaseReaderModel baseReaderModel, Stream source, CancellationToken cancellationToken, IProgress<PercentageProgress<long>> progress)
        {
            // The maximum is the source length, or the compressed length for a deflate stream,
            // matching how the position is read below.
            var uploadingProgress = new PercentageProgress<long>(GetStreamLength(source));

            // Disposing the reader also closes the source stream.
            using (var sourceReader = new StreamReader(source))
            {
                // A cancellation throws between commands, so the settings are not applied.
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Lines are read in pairs, the command first and the expected response second.
                    // A four-line file sends two requests; a three-line file sends one and then
                    // fails on its third line.
                    string commandBody = sourceReader.ReadLine();
                    string responseBody = sourceReader.ReadLine();
                    // End of file
                    if (commandBody == null)
                        break;
                    // A command line with no response line after it fails the update without
                    // sending it.
                    if (responseBody == null)
                    {
                        throw new ReaderUpdateException("Corrupted custom configuration file: the last command has no expected response.");
                    }
                    // Both lines are hex text converted to bytes, and the expected response is
                    // passed to the factory together with the command.
                    var request = baseReaderModel.ReaderApi.RequestsFactory.CreateCustomRequest(commandBody.HexStringToByteArray(), responseBody.HexStringToByteArray());
                    baseReaderModel.ReaderApi.SendRequest(request);
                    // The percentage in the message is the one from the last pair that passed,
                    // since progress is updated only after validation.
                    ValidateResponseError(request.CheckAndDecodeResponse(), $"Custom configuration update procedure failed at {uploadingProgress.PercentageCompletion} %.");
                    // StreamReader reads ahead in blocks, so the position counts buffered bytes
                    // and progress moves in block-sized steps rather than line by line.
                    uploadingProgress.Value = GetStreamPosition(source);
                    progress.Report(uploadingProgress);
                }
            }
        }
    }
}
