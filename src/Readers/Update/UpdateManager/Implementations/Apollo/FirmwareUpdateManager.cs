/*
 * Runs the Apollo firmware update. The current configuration is stored first. The image is then
 * uploaded between the start and finish upgrade calls, and the method waits for the reader to drop
 * off and come back by serial number while it flashes. Two progress callbacks share one total
 * counter, mapping the upload to 0–75 % and flashing to 75–100 %. Failures are logged and surface
 * as ReaderUpdateException, and the channel is closed whether the update succeeds or fails.
 */
using System;
using System.IO;
using System.Threading;
using System.Timers;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManagers.Base;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using NLog;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager.Implementations.Apollo
{
    internal class FirmwareUpdateManager : BaseApolloUpdateManager, IFirmwareUpdateManager
    {
        // Timeout shall be > 30s
        private const int FlashTimeout = 60000;
        // Estimated flashing time
        private const long EstimatedFlashingTime = 30000;

        /// <summary>
        /// The two fractions add up to one. For example, an upload at 40 % gives a total of 30, and
        /// flashing at 40 % gives 75 + 10 = 85.
        /// </summary>
        private const float UploadingPhaseTimeFraction = 0.75f;
        private const float FlashingPhaseTimeFraction = 0.25f;

        private readonly ILogger _logger;

        public FirmwareUpdateManager(IReadersService readersService, IDiagnosticLogger diagnosticLogger) : base(readersService, diagnosticLogger)
        {
            _logger = diagnosticLogger.GetLogger<FirmwareUpdateManager>();
        }

        public void UpdateFirmware(IReaderModel readerModel, Stream source, CancellationToken cancellationToken, IActionProgress progressReporter)
        {
            _logger.Info($"Firmware update procedure started - reader: {readerModel.Name}");

            var (coreProgress, flashMemoryProgress) = PrepareProgressCallbacks(progressReporter);
            // Only a BaseReaderModel is handled; any other model fails before the try block, so
            // the finally never runs with a null model.
            var baseReaderModel = readerModel as BaseReaderModel;
            if (baseReaderModel == null)
            {
                throw new ReaderUpdateException("Unsupported reader model");
            }
            try
            {
                progressReporter.ReportPhaseStarted(UpdatePhase.CoreFirmware);
                OpenCommunicationChannel(baseReaderModel);
                // The apply-settings-without-reset request must return the success status word
                // before the upgrade starts; otherwise the update aborts with nothing uploaded.
                StoreCurrentConfiguration(baseReaderModel);

                // Start, load and finish run in this order, and the flash wait begins only once
                // finish has returned.
                StartUpgradeProcedure(baseReaderModel);
                LoadUpgradeData(baseReaderModel, source, cancellationToken, coreProgress);
                FinishUpgradeProcedure(baseReaderModel, UpgradeType.Firmware);

                progressReporter.ReportPhaseStarted(UpdatePhase.CoreFirmwareFlash);
                WaitForReaderToBeFlashed(baseReaderModel, flashMemoryProgress);
            }
            catch (ReaderUpdateException exception)
            {
                _logger.Error($"Firmware update procedure failed - reason: {exception.Message}");
                // The exception is already of the update type, so it is rethrown unchanged with
                // its stack trace.
                throw;
            }
            catch (Exception exception)
            {
                _logger.Error($"Firmware update procedure failed - reason: {exception.Message}");
                // Any other exception type is wrapped, so callers only need to catch
                // ReaderUpdateException.
                throw new ReaderUpdateException(exception.Message, exception);
            }
            finally
            {
                // Runs whether the update succeeded or failed. On success it runs after the reader
                // has reappeared.
                CloseCommunicationChannel(baseReaderModel);
            }
            _logger.Info($"Firmware update procedure finished successfully - reader: {readerModel.Name}");
        }

        private void StoreCurrentConfiguration(BaseReaderModel baseReaderModel)
        {
            IRequest applySettingsRequest = baseReaderModel.ReaderApi.RequestsFactory.CreateApplySettingsWithoutResetRequest();
            baseReaderModel.ReaderApi.SendRequest(applySettingsRequest);
            ValidateResponseStatusWord(applySettingsRequest.CheckAndDecodeResponse(), "Failed to store current configuration before update.");
        }

        private (Progress<PercentageProgress<long>> coreProgress, Progress<PercentageProgress<long>> flashMemoryProgress) PrepareProgressCallbacks(IActionProgress progressReporter)
        {
            // One total object is shared by both callbacks, so its value is whatever the phase
            // that reported last wrote.
            var totalProgress = new PercentageProgress<long>(100);
            // Progress<T> runs the handler on the context captured when it is built, so a report
            // can reach the reporter after Report has returned.
            var coreProgress = new Progress<PercentageProgress<long>>(progress =>
            {
                progressReporter.ReportPhaseProgress(UpdatePhase.CoreFirmware, progress);
                // Uploading phase represents a 3/4 of the entire firmware update progress
                totalProgress.Value = (long)(progress.PercentageCompletion * UploadingPhaseTimeFraction);
                progressReporter.ReportTotalProgress(totalProgress);
            });

            var flashMemoryProgress = new Progress<PercentageProgress<long>>(progress =>
            {
                progressReporter.ReportPhaseProgress(UpdatePhase.CoreFirmwareFlash, progress);
                // Flashing phase represents a 1/4 of the entire firmware update progress, shall be increased accordingly
                totalProgress.Value = (long)(75 + progress.PercentageCompletion * FlashingPhaseTimeFraction);
                progressReporter.ReportTotalProgress(totalProgress);
            });
            return (coreProgress, flashMemoryProgress);
        }

        private void WaitForReaderToBeFlashed(BaseReaderModel readerModel, IProgress<PercentageProgress<long>> progress)
        {
            // Flashing progress is based on time: the maximum is the estimated 30000 ms and the
            // value is elapsed milliseconds, not anything the reader reports.
            var flashingProgress = new PercentageProgress<long>(EstimatedFlashingTime);
            var startTime = DateTime.Now;
            // Elapsed events run on thread-pool threads, so the tick handler and the final report
            // below share a lock on the progress object.
            using (var timer = new System.Timers.Timer(1000))
            {
                timer.Elapsed += (sender, eventArgs) =>
                {
                    lock (flashingProgress)
                    {
                        // A tick that was already running when the timer stopped reports nothing.
                        if (!timer.Enabled)
                        {
                            return;
                        }

                        // Elapsed time is capped at the estimate, so a slow flash holds at full
                        // until the reader returns. For example, 12 s in gives 12000 of 30000.
                        flashingProgress.Value = Math.Min((long)(eventArgs.SignalTime - startTime).TotalMilliseconds, EstimatedFlashingTime);
                        progress.Report(flashingProgress);
                    }
                };
                timer.Start();

                // The reader must first vanish and then reappear under the same serial number,
                // each within 60 s. If the disappear wait fails, the appear wait is skipped.
                if (!ReadersService.WaitForReaderToDisappear(readerModel.SerialNumber, FlashTimeout)
                   || !ReadersService.WaitForReaderToAppear(readerModel.SerialNumber, FlashTimeout, out _))
                {
                    throw new ReaderUpdateException("The device has not been flashed");
                }
                // Stopped under the ticks' lock before the final report, so a late tick cannot
                // follow the forced 100 % value. If the wait throws, the timer is stopped only by
                // disposal.
                lock (flashingProgress)
                {
                    timer.Stop();

                    // Flashing progress shall be completed right after the flashing
                    flashingProgress.Value = EstimatedFlashingTime;
                    progress.Report(flashingProgress);
                }
            }
        }
    }
}
