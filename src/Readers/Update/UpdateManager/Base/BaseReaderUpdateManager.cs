/*
 * Shared groundwork for reader update managers. Whether a manager fits a model is decided by the
 * generic model type alone. The helpers open, reset and close the PC/SC channel, and turn failed
 * responses into ReaderUpdateException with the payload and status word. They also give the length
 * and position of a source that may be deflate-compressed, for progress. Subclasses keep the
 * services passed in here and call these helpers in open, work, close order.
 */
using System;
using System.IO;
using System.IO.Compression;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Responses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager.Base
{
    internal abstract class BaseReaderUpdateManager<TReaderModel> : IReaderUpdateManager
    {
        protected IReadersService ReadersService;
        protected IDiagnosticLogger DiagnosticLogger;

        protected BaseReaderUpdateManager(IReadersService readersService, IDiagnosticLogger diagnosticLogger)
        {
            ThrowIf.ArgumentIsNull(readersService, nameof(readersService));
            ThrowIf.ArgumentIsNull(diagnosticLogger, nameof(diagnosticLogger));
            ReadersService = readersService;
            DiagnosticLogger = diagnosticLogger;
        }

        /// <summary>
        /// A manager handles a model only when the model is an instance of TReaderModel, so the
        /// type argument alone decides which manager fits.
        /// </summary>
        public bool IsReaderModelSupported(IReaderModel readerModel) => readerModel is TReaderModel;

        protected static void OpenCommunicationChannel(IReaderModel readerModel, bool forceExclusive = false)
        {
            // With a card present, or when forced, the channel is opened exclusively for T0 or T1
            // through the retry helper. Otherwise the reader is reached once through a direct
            // connection with no protocol and no retries.
            if (readerModel.SmartCard != null || forceExclusive)
            {
                new Action(() =>
                {
                    readerModel.Connect(AccessMode.Exclusive, ProtocolId.T0 | ProtocolId.T1);
                }).ExecuteWithRetries(20, 250);
            }
            else
            {
                readerModel.Connect(AccessMode.Direct, ProtocolId.Undefined);
            }
        }

        protected static void ResetCommunicationChannel(BaseReaderModel device)
        {
            // Reconnects exclusively for T0 or T1 and resets the card in the same call.
            device.Reconnect(AccessMode.Exclusive, ProtocolId.T0 | ProtocolId.T1, CardAction.Reset);
        }

        protected static void CloseCommunicationChannel(BaseReaderModel baseReaderModel)
        {
            // Disconnects and unpowers the card; the update managers call this from finally blocks
            // so it runs on success and on failure.
            baseReaderModel.Disconnect(CardAction.Unpower);
        }

        protected void ValidateResponseStatusWord(IResponse response, string errorDescriptionInCaseOfFailure)
        {
            // Any status word other than success fails. The message carries the payload in hex and
            // the status word as four hex digits, e.g. 6A82.
            if (response.StatusWord != Response.Success)
                throw new ReaderUpdateException(errorDescriptionInCaseOfFailure +
                                                $"Response - {response.PayloadBytes.ToHexString()} {response.StatusWord:X4}");
        }

        protected void ValidateResponseError(IResponse response, string errorDescriptionInCaseOfFailure)
        {
            // Fails on the response's own IsError flag instead of comparing the status word; the
            // message is built the same way as above.
            if (response.IsError)
                throw new ReaderUpdateException(errorDescriptionInCaseOfFailure +
                                                $"Response - {response.PayloadBytes.ToHexString()} {response.StatusWord:X4}");
        }

        protected long GetStreamLength(Stream stream)
        {
            // DeflateStream does not support Length or Position, so for a compressed source the
            // underlying stream's values are used. Progress is then measured in compressed bytes,
            // and both helpers use the same stream, so position over length stays in range.
            return stream is DeflateStream deflateStream ? deflateStream.BaseStream.Length : stream.Length;
        }

        protected long GetStreamPosition(Stream stream)
        {
            return stream is DeflateStream deflateStream ? deflateStream.BaseStream.Position : stream.Position;
        }
    }
}
