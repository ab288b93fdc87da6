/*
 * Runs the upgrade steps for an Apollo-family reader through the reader's request API. Each step
 * builds a request from the reader's RequestsFactory, sends it, decodes the response and passes it
 * to a base-class validator with a failure message. The steps are: start the procedure, stream the
 * upgrade data in chunks, finish it as a firmware or configuration upgrade, then apply settings
 * and restart. The shown code does not enforce that order itself.
 */
using System;
using System.IO;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Apollo.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager.Base;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManagers.Base
{
    internal class BaseApolloUpdateManager : BaseReaderUpdateManager<CommonApolloReaderModel>
    {
        #region Constants

        /// <summary>
        /// Largest chunk per load request. For a 600-byte stream, three requests are sent with 255,
        /// 255 and 90 bytes.
        /// </summary>
        private const int MaxDataLength = 255;

        #endregion

        #region  Constructors

        protected BaseApolloUpdateManager(IReadersService readersService,
            IDiagnosticLogger diagnosticLogger) : base(readersService,
            diagnosticLogger)
        {
        }

        #endregion

        #region Protected methods

        protected void StartUpgradeProcedure(BaseReaderModel readerModel)
        {
            var request = readerModel.ReaderApi.RequestsFactory.CreateStartUpgradeRequest();
            readerModel.ReaderApi.SendRequest(request);

            var response = request.CheckAndDecodeResponse();
            ValidateResponseStatusWord(response, "Failed to start upgrade procedure");
        }

        protected void FinishUpgradeProcedure(BaseReaderModel readerModel, UpgradeType upgradeType)
        {
            // Any value other than Firmware, currently Configuration, selects the configuration
            // finish request.
            var request = upgradeType == UpgradeType.Firmware
                ? readerModel.ReaderApi.RequestsFactory.CreateFinishFirmwareUpgradeRequest()
                : readerModel.ReaderApi.RequestsFactory.CreateFinishConfigurationUpgradeRequest();
            readerModel.ReaderApi.SendRequest(request);

            var response = request.CheckAndDecodeResponse();
            ValidateResponseStatusWord(response, "Failed to finish upgrade procedure");
        }

        protected void LoadUpgradeData(BaseReaderModel readerModel, Stream source,
            CancellationToken cancellationToken,
            IProgress<PercentageProgress<long>> progress)
        {
            // The progress total is the stream length, and the value becomes the stream position
            // after each chunk.
            var progressHelper = new PercentageProgress<long>(GetStreamLength(source));
            // Disposing the BinaryReader here also closes the source stream, because it is not
            // opened with leaveOpen.
            using (var binaryReader = new BinaryReader(source))
            {
                while (true)
                {
                    // Cancellation is checked before each chunk, so a cancel takes effect only
                    // between requests.
                    cancellationToken.ThrowIfCancellationRequested();
                    var data = binaryReader.ReadBytes(MaxDataLength);
                    // ReadBytes returns an empty array at end of stream. An empty source sends no
                    // request and reports no progress.
                    if (data.Length == 0)
                    {
                        return;
                    }

                    IRequest loadUpgradeDataRequest;

                    // OK5127Gen2Mini readers need their own load request variant. All other types
                    // use the standard one.
                    if (readerModel.Type == ReaderType.OK5127Gen2Mini)
                    {
                        loadUpgradeDataRequest =
                            readerModel.ReaderApi.RequestsFactory.CreateLoadUpgradeDataMiniRequest(data);
                    }
                    else
                    {
                        loadUpgradeDataRequest = readerModel.ReaderApi.RequestsFactory.CreateLoadUpgradeDataRequest(data);
                    }
                    readerModel.ReaderApi.SendRequest(loadUpgradeDataRequest);

                    var response = loadUpgradeDataRequest.CheckAndDecodeResponse();
                    ValidateResponseStatusWord(response, "Failed to load upgrade data");
                    // Progress is updated only after the chunk's response passes validation, so it
                    // counts acknowledged data.
                    progressHelper.Value = GetStreamPosition(source);
                    progress.Report(progressHelper);
                }
            }
        }

        protected void ApplySettingsAndRestart(BaseReaderModel baseReaderModel)
        {
            var request = baseReaderModel.ReaderApi.RequestsFactory.CreateApplySettingsRequest();
            baseReaderModel.ReaderApi.SendRequest(request);

            var response = request.CheckAndDecodeResponse();
            // This step checks the response with ValidateResponseError instead of the status-word
            // check, and names the reader in the message.
            ValidateResponseError(response,
                "Failed to perform apply settings and restart operation for reader: " + baseReaderModel.Name);
        }

        #endregion

        #region Implementation classes

        protected enum UpgradeType
        {
            Firmware,
            Configuration
        }

        #endregion
    }
}
