/*
 * Drives the two-stage update of a reader's SE processor. It saves the caller's protocol state,
 * turns those protocols off and enables the SE processor PC/SC slot, then waits for the slot to
 * appear as a smart card with one of two known ATRs. Firmware is then sent as
 * command/expected-response line pairs, followed by a wipe and a length-checked upload of
 * assemblies. Progress from both phases is mapped onto one 0–200 total scale. FinalizeUpdate
 * always runs afterwards to restore the protocols and close the slot, using the serial number and
 * protocol state saved in the properties during the run.
 */
using QuaroFen.Tortenix.Workbench.Core.Cards.Models;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.SEProcessor;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Apollo;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Apollo.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager.Base;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManagers.Base;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager.Implementations.SEProcessor
{
    internal class SEProcessorUpdateManager : BaseApolloUpdateManager, ISEProcessorUpdateManager
    {
        /// <summary>
        /// Bounds both the wait for the SE processor slot to appear and the wait for it to
        /// disappear, and is quoted in both timeout messages (60 seconds).
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// 3B 95 96 80 - B1 FE 55 1F - C7 47 72 61 - 63 65 13
        /// </summary>
        private static readonly IReadOnlyCollection<byte> SEBaseATR = new byte[] { 0x3B, 0x95, 0x96, 0x80,
                                                                                  0xB1, 0xFE, 0x55, 0x1F,
                                                                                  0xC7, 0x47, 0x72, 0x61,
                                                                                  0x63, 0x65, 0x13 };

        /// <summary>
        /// 3B DA 96 FF 80 31 FE 45 53 6E 6D 70 4C 6F 61 64 65 72 A8
        /// </summary>
        private static readonly IReadOnlyCollection<byte> SEProcessorSnmpLoaderAtr = new byte[] { 0x3B, 0xDA, 0x96, 0xFF,
                                                                                                  0x80, 0x31, 0xFE, 0x45,
                                                                                                  0x53, 0x6E, 0x6D, 0x70,
                                                                                                  0x4C, 0x6F, 0x61, 0x64,
                                                                                                  0x65, 0x72, 0xA8 };
        private readonly ILogger _logger;

        /// <summary>
        /// Captured from the main reader before it restarts, so FinalizeUpdate can find that reader
        /// again in ReadersService.Readers if the SE processor interface is gone.
        /// </summary>
        private string ReaderSerialNumber { get; set; }
        /// <summary>
        /// Set at the start of each update and read by SwitchProtocols; only the flags that are
        /// true here are ever switched off and back on.
        /// </summary>
        private ProtocolsState ReaderProtocolsState { get; set; }

        public SEProcessorUpdateManager(IReadersService readersService, IDiagnosticLogger diagnosticLogger)
            : base(readersService, diagnosticLogger)
        {
            _logger = DiagnosticLogger.GetLogger<SEProcessorUpdateManager>();
        }

        /// <summary>
        /// Failures at any step are logged and rethrown as ReaderUpdateException with the original
        /// as inner exception, and the finally block always attempts restoration, whether the
        /// update succeeded or not.
        /// </summary>
        public void UpdateSEProcessor(IReaderModel readerModel, ProtocolsState protocolsState, Stream firmwareSource, Stream assembliesSource, CancellationToken cancellationToken, IActionProgress progressReporter)
        {
            // Checked before any state is stored or any device is touched; the other arguments are
            // not checked here.
            ThrowIf.ArgumentIsNull(protocolsState, nameof(protocolsState));

            _logger.Info("SE Processor update procedure has been started.");

            // Stored before any device command, because DisableAllProtocols and the restore in
            // FinalizeUpdate both read it.
            ReaderProtocolsState = protocolsState;
            (Progress<PercentageProgress<long>> firmwareUpdateProgress, Progress<PercentageProgress<long>> assembliesUpdateProgress) =
                PrepareProgressCallbacks(progressReporter);

            try
            {
                // Upload firmware
                progressReporter.ReportPhaseStarted(UpdatePhase.SEProcessorFirmware);
                // The model returned is the SE processor interface that shows up after the reader
                // restarts, not the readerModel passed in; every later step talks to it.
                BaseReaderModel seProcessor = GetSEProcessorDevice(readerModel);
                OpenCommunicationChannel(seProcessor, true);
                UpdateFirmware(seProcessor, firmwareSource, firmwareUpdateProgress);

                // Upload assemblies
                progressReporter.ReportPhaseStarted(UpdatePhase.SEProcessorAssemblies);
                // Runs only after the firmware phase completed without an exception, on the same
                // open channel.
                UpdateAssemblies(seProcessor, assembliesSource, assembliesUpdateProgress);

                // Close update slot
                CloseCommunicationChannel(seProcessor);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                _logger.Error("SE Processor update procedure has failed.");
                throw new ReaderUpdateException("SE Processor update procedure has failed.", ex);
            }
            finally
            {
                FinalizeUpdate();
                _logger.Info("SE Processor update procedure has been finished.");
            }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled only where the
        /// "Release" symbol is defined; elsewhere they vanish together with their argument
        /// evaluation.
        /// </summary>
        [Conditional("Release")]
        private void SwitchLogging(bool enabled)
        {
            if (enabled)
            {
                DiagnosticLogger.EnableLogger<CommunicationProvider>();
            }
            else
            {
                DiagnosticLogger.DisableLogger<CommunicationProvider>();
            }
        }

        /// <summary>
        /// Detects new SE Processor 
        /// - detect ATR is equal to "3B 95 96 80 - B1 FE 55 1F - C7 47 72 61 - 63 65 13" (SE Base ATR)
        /// - initialize SE Processor (capabilities and function definition)
        /// - disable all protocols
        /// - enable SE Processor slot
        /// - detect ATR is equal to "3B DA 96 FF 80 31 FE 45 53 6E 6D 70 4C 6F 61 64 65 72 A8" (SNMP ATR)
        /// </summary>
        private BaseReaderModel GetSEProcessorDevice(IReaderModel readerModel)
        {
            // Works on the main reader here; the SE processor model arrives only later through the
            // wait task.
            BaseReaderModel seProcessor = GetIReaderModelAsBaseReaderModel(readerModel);

            _logger.Info("Opening SE Processor PC/SC interface.");

            // The wait is started before the reader is reconfigured and restarted, so the
            // SmartCardPresented event raised by the restart cannot be missed.
            Task<BaseReaderModel> seProcessorSnmpLoaderTask = GetSeProcessorWhenAppear(DefaultTimeout);

            OpenCommunicationChannel(seProcessor, false);
            ReaderSerialNumber = seProcessor.SerialNumber;

            // Polling protocols are switched off before the slot is enabled; SwitchProtocols only
            // touches the protocols flagged as enabled in ReaderProtocolsState.
            DisableAllProtocols(seProcessor);
            EnableSEProcessorSlot(seProcessor);

            ApplySettingsAndRestart(seProcessor);

            CloseCommunicationChannel(seProcessor);
            _logger.Info("Awaiting SE Processor PC/SC interface slot.");

            // Blocks until the SE processor slot appears or the 60-second token fires; an
            // exception from the task surfaces here wrapped in an AggregateException.
            return seProcessorSnmpLoaderTask.Result;
        }

        private void RestoreInitialReaderProtocolsConfiguration(BaseReaderModel model)
        {
            // Re-enables exactly the protocols that DisableAllProtocols turned off.
            SwitchProtocols(model, true);
        }

        private void DisableAllProtocols(BaseReaderModel model)
        {
            SwitchProtocols(model, false);
        }

        /// <summary>
        /// Protocols whose saved flag is false are skipped, so with value true only previously
        /// enabled ones come back on and disabled ones are left untouched; for example, a state
        /// with only Iso14443A and Ble enabled sends just two requests, one to each capability.
        /// </summary>
        private void SwitchProtocols(BaseReaderModel model, bool value)
        {
            if (ReaderProtocolsState.Iso14443AEnable)
                model.GetCapabilities<IContactlessPollingConfigurationCapabilities>().SetIso14443AEnable(value);
            if (ReaderProtocolsState.Iso14443BEnable)
                model.GetCapabilities<IContactlessPollingConfigurationCapabilities>().SetIso14443BEnable(value);
            if (ReaderProtocolsState.Iso15693Enable)
                model.GetCapabilities<IContactlessPollingConfigurationCapabilities>().SetIso15693Enable(value);
            if (ReaderProtocolsState.FeliCaEnable)
                model.GetCapabilities<IContactlessPollingConfigurationCapabilities>().SetFeliCaEnable(value);
            if (ReaderProtocolsState.IClass14443BEnable)
                model.GetCapabilities<IContactlessPollingConfigurationCapabilities>().SetiClass14443BEnable(value);
            if (ReaderProtocolsState.IClass15693Enable)
                model.GetCapabilities<IContactlessPollingConfigurationCapabilities>().SetiClass15693Enable(value);
            if (ReaderProtocolsState.ProxEnable)
                model.GetCapabilities<IContactlessPollingConfigurationCapabilities>().SetProxEnable(value);
            if (ReaderProtocolsState.ConfigCardsEnable)
                model.GetCapabilities<IContactlessPollingConfigurationCapabilities>().SetConfigCardsEnable(value);
            if (ReaderProtocolsState.BleEnable)
                model.GetCapabilities<IBleCapabilities>().SetBleEnable(value);
        }

        /// <summary>
        /// Await for SE Processor SNMP Loader slot to appear.
        /// </summary>
        /// <param name="timeout">SNMP Loader timeout</param>
        /// <returns>SE Processor reader model.</returns>
        private async Task<BaseReaderModel> GetSeProcessorWhenAppear(TimeSpan timeout)
        {
            // The token cancels itself after the timeout; the using block disposes it once the
            // wait ends either way.
            using (CancellationTokenSource tokenSource = new CancellationTokenSource(timeout))
            {
                try
                {
                    // Completes when a presented smart card passes IsSeProcessorSmartCard, i.e.
                    // carries either known ATR; the card itself is not used, the model is looked
                    // up afresh afterwards.
                    await GetSmartCardWhenAppearAsync(IsSeProcessorSmartCard, tokenSource.Token);

                    // Searches the readers list with IsSeProcessorInterfaceDevice, so a device of
                    // type ApolloSEProcessor or one whose card has a known ATR qualifies.
                    IReaderModel seProcessorReaderModel = GetAvailableSeProcessorModel();

                    return GetIReaderModelAsBaseReaderModel(seProcessorReaderModel);
                }
                catch (TaskCanceledException)
                {
                    // Uses DefaultTimeout in the text rather than the timeout argument.
                    string message = $"SE Processor PC/SC interface slot hasn't been detected during expected {DefaultTimeout.TotalSeconds} seconds time slot";

                    _logger.Error(message);
                    throw new ReaderUpdateException(message);
                }
            }
        }

        /// <summary>
        /// Link range progress values (firmware 0 - 100% and assemblies 0 - 100%)
        /// to absolute value 0 - 200%
        /// </summary>
        /// <param name="progressReporter"></param>
        /// <returns></returns>
        private (Progress<PercentageProgress<long>> firmwareUpdateProgress, Progress<PercentageProgress<long>> assembliesUpdateProgress)
            PrepareProgressCallbacks(IActionProgress progressReporter)
        {
            // Both callbacks share this one object, so the total keeps its last value across
            // phases.
            PercentageProgress<long> totalProgress = new PercentageProgress<long>(200);

            Progress<PercentageProgress<long>> firmwareUpdateProgress =
                new Progress<PercentageProgress<long>>(progress =>
                {
                    progressReporter.ReportPhaseProgress(UpdatePhase.SEProcessorFirmware, progress);
                    // Firmware maps straight onto the lower half of the total: 40 % firmware gives
                    // a total value of 40 out of 200.
                    totalProgress.Value = progress.PercentageCompletion;
                    progressReporter.ReportTotalProgress(totalProgress);
                });

            Progress<PercentageProgress<long>> assembliesUpdateProgress =
                new Progress<PercentageProgress<long>>(progress =>
                {
                    progressReporter.ReportPhaseProgress(UpdatePhase.SEProcessorAssemblies, progress);
                    // Assemblies are offset by the finished firmware phase: 30 % assemblies gives
                    // 100 + 30 = 130 out of 200.
                    totalProgress.Value = 100 + progress.PercentageCompletion;
                    progressReporter.ReportTotalProgress(totalProgress);
                });

            // Progress<T> captures the synchronization context current at construction, so these
            // handlers run on that context, or on the thread pool if there was none, not
            // necessarily on the thread doing the update.
            return (firmwareUpdateProgress, assembliesUpdateProgress);
        }

        private void UpdateFirmware(BaseReaderModel seProcessor, Stream firmwareSource, IProgress<PercentageProgress<long>> coreProgress)
        {
            // Order matters: backup and loader activation first, then the command stream, then
            // reset and restore of the backed-up data.
            InitializeFirmwareUpdate(seProcessor);
            PerformFirmwareUpdate(seProcessor, firmwareSource, coreProgress);
            FinalizeFirmwareUpdate(seProcessor);
        }

        private void UpdateAssemblies(BaseReaderModel seProcessor, Stream assembliesSource, IProgress<PercentageProgress<long>> progress)
        {
            // Storage is cleared before the upload; if the upload then fails, the old assemblies
            // are already gone.
            DeleteAssemblies(seProcessor);
            UploadAssemblies(seProcessor, assembliesSource, progress);
        }

        private void FinalizeUpdate()
        {
            // The type pattern also requires the concrete ApolloSEProcessor type; any other
            // result, including null, falls into the branch that restores the main reader instead.
            if (!(GetAvailableSeProcessorModel() is ApolloSEProcessor seProcessor))
            {
                // Finds the main reader by the serial saved in GetSEProcessorDevice; if no reader
                // with that serial is a CommonApolloReaderModel, nothing is restored.
                if (ReadersService.Readers.FirstOrDefault(m => m.SerialNumber == ReaderSerialNumber) is CommonApolloReaderModel reader)
                {
                    OpenCommunicationChannel(reader, false);
                    RestoreInitialReaderProtocolsConfiguration(reader);
                    ApplySettingsAndRestart(reader);
                    CloseCommunicationChannel(reader);
                }
                // If user didn't close plastic card
                // without user interaction with
                // reader SE Processor interface
                // still presented as smart card
                return;
            }

            // A fresh 60-second budget, separate from the one used while waiting for the slot to
            // appear.
            using (CancellationTokenSource tokenSource = new CancellationTokenSource(DefaultTimeout))
            {
                // Subscribed before the slot is disabled and the reader restarted, so the
                // ReaderRemoved event caused by that restart is not missed.
                Task<IReaderModel> seProcessorSlotDisappearTask = GetDeviceWhenDisappearAsync(IsSeProcessorInterfaceDevice, tokenSource.Token);
                {
                    OpenCommunicationChannel(seProcessor, false);

                    // Protocols are restored through the SE processor model before the slot is
                    // disabled, and all of it is committed by a single restart.
                    RestoreInitialReaderProtocolsConfiguration(seProcessor);

                    DisableSEProcessorSlot(seProcessor);

                    ApplySettingsAndRestart(seProcessor);

                    CloseCommunicationChannel(seProcessor);
                }

                // The task is cancelled when the timeout fires; WaitAny does not throw for that, so
                // the timeout is reported below.
                Task.WaitAny(seProcessorSlotDisappearTask);

                // The token is cancelled only by its own timeout, so a cancelled state here means
                // the slot did not disappear within DefaultTimeout.
                if (tokenSource.IsCancellationRequested)
                {
                    string message = $"SE Processor PC/SC interface slot hasn't been closed during expected {DefaultTimeout.TotalSeconds} seconds time slot.";

                    _logger.Error(message);
                    throw new ReaderUpdateException(message);
                }
            }
        }

        /// <summary>
        /// Expects seProcessor to have a smart card; its ATR decides whether the device is already
        /// in loader mode.
        /// </summary>
        private void InitializeFirmwareUpdate(BaseReaderModel seProcessor)
        {
            // If already in SNMP Loader mode, skip this step
            if (seProcessor.SmartCard.Atr.SequenceEqual(SEProcessorSnmpLoaderAtr))
            {
                return;
            }

            // Backup data in internal store
            InitializeBackupDataInInternalStore(seProcessor);

            // Activate SNMP LOADER
            EnableSnmpLoader(seProcessor);

            // Wait a second
            Thread.Sleep(1000);

            // After the one-second pause the channel is reset, so later commands go to the device
            // in its loader state.
            ResetCommunicationChannel(seProcessor);
        }

        private void PerformFirmwareUpdate(BaseReaderModel seProcessor, Stream firmwareSource, IProgress<PercentageProgress<long>> progress)
        {
            // Progress is measured in stream bytes: total is the stream length, value is the
            // stream position after each command.
            PercentageProgress<long> prog = new PercentageProgress<long>(GetStreamLength(firmwareSource));

            // Disposing the StreamReader also disposes firmwareSource.
            using (StreamReader sourceReader = new StreamReader(firmwareSource))
            {
                string commandString;
                string commandResponse;

                // The file is read in line pairs: a hex command line followed by a hex line
                // holding the expected response.
                while (true)
                {
                    // Both lines are read before either is checked, so a trailing command with no
                    // response line is caught by the second check.
                    commandString = sourceReader.ReadLine();
                    commandResponse = sourceReader.ReadLine();

                    // End of file
                    if (commandString == null)
                    {
                        break;
                    }

                    // Corrupted file
                    if (commandResponse == null)
                    {
                        throw new ReaderUpdateException("Corrupted SE Processor firmware file: the last command has no expected response.");
                    }

                    // The expected response is given to the request, and CheckAndDecodeResponse
                    // then compares the device's reply against it.
                    IRequest command = seProcessor.ReaderApi.RequestsFactory.CreateCustomRequest(commandString.HexStringToByteArray(),
                                                                                                 commandResponse.HexStringToByteArray());

                    seProcessor.ReaderApi.SendRequest(command);
                    // The percentage in the message is the value before this command, i.e. the
                    // progress after the last command that succeeded.
                    ValidateResponseError(command.CheckAndDecodeResponse(), $"SE Processor firmware update failed at {prog.PercentageCompletion} %.");

                    // StreamReader reads ahead in buffered blocks, so the base stream position
                    // moves in block-sized steps and progress rises in jumps rather than line by
                    // line.
                    prog.Value = GetStreamPosition(firmwareSource);
                    progress.Report(prog);
                }
            }
        }

        private void FinalizeFirmwareUpdate(BaseReaderModel seProcessor)
        {
            // Reset first so the device leaves loader mode before the saved configuration and
            // media keys are restored.
            ResetCommunicationChannel(seProcessor);
            LoadBackupDataFromInternalStore(seProcessor);
        }

        private void DisableSEProcessorSlot(BaseReaderModel seProcessor)
        {
            SwitchSEProcessorSlot(seProcessor, SEProcessorPcScInterfaceState.Disabled);
        }

        private void EnableSEProcessorSlot(BaseReaderModel seProcessor)
        {
            SwitchSEProcessorSlot(seProcessor, SEProcessorPcScInterfaceState.Enabled);
        }

        /// <summary>
        /// Shared by enable and disable; the request encodes the target state, and a failed
        /// response throws through ValidateResponseError.
        /// </summary>
        private void SwitchSEProcessorSlot(BaseReaderModel baseReaderModel, SEProcessorPcScInterfaceState state)
        {
            IRequest setSlotStateRequest = baseReaderModel.ReaderApi.RequestsFactory.CreateSEProcessorPcScInterfaceSetStateRequest(state);
            baseReaderModel.ReaderApi.SendRequest(setSlotStateRequest);
            ValidateResponseError(setSlotStateRequest.CheckAndDecodeResponse(), "Failed to open SE Processor PC/SC interface (Step 1/2).");
        }

        private void EnableSnmpLoader(BaseReaderModel seProcessor)
        {
            IRequest enableSnmpLoader = seProcessor.ReaderApi.RequestsFactory.CreateSEProcessorEnableSnmpLoaderRequest();
            seProcessor.ReaderApi.SendRequest(enableSnmpLoader);
            ValidateResponseError(enableSnmpLoader.CheckAndDecodeResponse(), "Failed to activate SNMP Loader.");
        }

        private void UploadAssemblies(BaseReaderModel seProcessorSlot, Stream assembliesSource, IProgress<PercentageProgress<long>> progress)
        {
            // Same byte-based progress as the firmware phase, against the assemblies stream.
            PercentageProgress<long> prog = new PercentageProgress<long>(GetStreamLength(assembliesSource));

            using (StreamReader sourceReader = new StreamReader(assembliesSource))
            {
                string commandString;

                while (true)
                {
                    // Each line is one upload command; an empty stream sends nothing and returns
                    // right away.
                    commandString = sourceReader.ReadLine();

                    // End of file
                    if (commandString == null)
                    {
                        return;
                    }

                    // Corrupted file
                    IEnumerable<byte> assembliesDataArray = ParseLoadAssembliesCommand(commandString);

                    IRequest uploadAssembliesRequest = seProcessorSlot.ReaderApi.RequestsFactory.CreateSEProcessorUploadAssembliesDataRequest(assembliesDataArray);
                    seProcessorSlot.ReaderApi.SendRequest(uploadAssembliesRequest);
                    ValidateResponseError(uploadAssembliesRequest.CheckAndDecodeResponse(), $"SE Processor assemblies update failed at {prog.PercentageCompletion} %.");

                    prog.Value = GetStreamPosition(assembliesSource);
                    progress.Report(prog);
                }
            }
        }

        /// <summary>
        /// The first two bytes are a 16-bit length read by BitConverter in machine byte order (low
        /// byte first on little-endian machines); the rest is payload. For bytes 03 00 AA BB CC the
        /// length is 3 and the payload AA BB CC passes. A line of fewer than two bytes makes
        /// BitConverter throw ArgumentException, and lengths above 0x7FFF read as negative and
        /// never match.
        /// </summary>
        private static IEnumerable<byte> ParseLoadAssembliesCommand(string line)
        {
            byte[] lineArray = line.HexStringToByteArray();
            int uploadLength = BitConverter.ToInt16(lineArray.Take(2).ToArray(), startIndex: 0);
            byte[] assembliesDataArray = lineArray.Skip(2).ToArray();

            // Rejects a line whose declared length differs from the number of payload bytes
            // actually present.
            if (assembliesDataArray.Length != uploadLength)
            {
                throw new ReaderUpdateException("Approached invalid SE Processor assemblies update command");
            }

            return assembliesDataArray;
        }

        private void DeleteAssemblies(BaseReaderModel seProcessorSlot)
        {
            IRequest deleteAssembliesRequest = seProcessorSlot.ReaderApi.RequestsFactory.CreateSEProcessorDeleteAssembliesRequest();
            seProcessorSlot.ReaderApi.SendRequest(deleteAssembliesRequest);
            ValidateResponseError(deleteAssembliesRequest.CheckAndDecodeResponse(), "Failed to clear the SE Processor assemblies storage memory.");
        }

        private void InitializeBackupDataInInternalStore(BaseReaderModel seProcessor)
        {
            IRequest backupInternalStore = seProcessor.ReaderApi.RequestsFactory.CreateSEProcessorBackupInternalStoreRequest();
            seProcessor.ReaderApi.SendRequest(backupInternalStore);
            ValidateResponseError(backupInternalStore.CheckAndDecodeResponse(), "Failed to backup SE Processor internal storage.");
        }

        /// <summary>
        /// Recover configuration and media keys from permanent storage
        /// </summary>
        private void LoadBackupDataFromInternalStore(BaseReaderModel seProcessor)
        {
            // Counterpart of InitializeBackupDataInInternalStore, run after the firmware reset.
            IRequest persistentInitialization = seProcessor.ReaderApi.RequestsFactory.CreateSEProcessorPersistentInitializationRequest();
            seProcessor.ReaderApi.SendRequest(persistentInitialization);
            ValidateResponseError(persistentInitialization.CheckAndDecodeResponse(), "Failed to recover configuration and media keys from permanent storage.");
        }

        private IReaderModel GetAvailableSeProcessorModel()
        {
            // Returns null when no reader qualifies, which FinalizeUpdate treats as "interface not
            // present".
            return ReadersService.Readers.FirstOrDefault(IsSeProcessorInterfaceDevice);
        }

        private BaseReaderModel GetIReaderModelAsBaseReaderModel(IReaderModel readerModel)
        {
            // Only models deriving from BaseReaderModel can be driven here, since the update needs
            // ReaderApi and capabilities.
            return readerModel as BaseReaderModel ??
                   throw new ReaderUpdateException($"Device not supported {readerModel.Name}, {readerModel.Type.GetDescription()}");
        }

        private Task<IReaderModel> GetDeviceWhenAppearAsync(Func<IReaderModel, bool> predicate, CancellationToken cancellationToken)
        {
            // Returns a task from TaskUtilities.WrapEventToTask, handing it the ReaderAdded
            // subscribe and unsubscribe actions, the token and the predicate that filters readers.
            return TaskUtilities.WrapEventToTask<IReaderModel>(
                eventHandler => { ReadersService.ReaderAdded += eventHandler; },
                eventHandler => { ReadersService.ReaderAdded -= eventHandler; },
                cancellationToken,
                predicate);
        }

        private Task<IReaderModel> GetDeviceWhenDisappearAsync(Func<IReaderModel, bool> predicate, CancellationToken cancellationToken)
        {
            // Same pattern on ReaderRemoved; FinalizeUpdate uses it to wait for the SE processor
            // interface to go away.
            return TaskUtilities.WrapEventToTask<IReaderModel>(
                eventHandler => { ReadersService.ReaderRemoved += eventHandler; },
                eventHandler => { ReadersService.ReaderRemoved -= eventHandler; },
                cancellationToken,
                predicate);
        }

        private Task<ICardModel> GetSmartCardWhenAppearAsync(Func<ICardModel, bool> predicate, CancellationToken cancellationToken)
        {
            // Same pattern on SmartCardPresented, filtering cards instead of readers.
            return TaskUtilities.WrapEventToTask<ICardModel>(
                eventHandler => { ReadersService.SmartCardPresented += eventHandler; },
                eventHandler => { ReadersService.SmartCardPresented -= eventHandler; },
                cancellationToken,
                predicate);
        }

        private static bool IsSeProcessorInterfaceDevice(IReaderModel model)
        {
            // A reader qualifies either by its type or by holding a card with one of the two SE
            // processor ATRs, so the interface is recognised in both its normal and its loader
            // state.
            return model != null &&
                   (model.Type == ReaderType.ApolloSEProcessor || IsSeProcessorSmartCard(model.SmartCard));
        }

        private static bool IsSeProcessorSmartCard(ICardModel model)
        {
            // A null card or a card without an ATR is rejected, and any other ATR must match one
            // of the two arrays byte for byte.
            return model?.Atr != null && (model.Atr.SequenceEqual(SEBaseATR) || model.Atr.SequenceEqual(SEProcessorSnmpLoaderAtr));
        }
    }
}
