/*
 * Adapts one named PC/SC reader to IReaderApi. It holds no connection of its own: every connect,
 * reconnect, disconnect and request goes to the shared communication provider together with
 * ReaderName, so the provider tells readers apart by that name. Subclasses inherit this routing
 * unchanged.
 */
using NLog;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs
{
    /// <summary>
    /// A reader reached through PC/SC (CCID): its connection and its requests go through the
    /// communication provider under the reader's name.
    /// </summary>
    internal abstract class CcidReaderApi : IReaderApi
    {
        private readonly ICommunicationProvider _communicationProvider;
        private readonly ILogger _logger;

        protected CcidReaderApi(string readerName, ICommunicationProvider communicationProvider, IDiagnosticLogger diagnosticLogger, IRequestsFactory requestsFactory)
        {
            // Every argument is checked for null before it is stored. The logger is taken from the
            // diagnostic logger here, once, so later calls never go back to it.
            ReaderName = ThrowIf.ArgumentIsNull(readerName, nameof(readerName));
            _communicationProvider = ThrowIf.ArgumentIsNull(communicationProvider, nameof(communicationProvider));
            // The logger is typed to CcidReaderApi rather than to the subclass, so requests from
            // every derived reader log under this one name.
            _logger = ThrowIf.ArgumentIsNull(diagnosticLogger, nameof(diagnosticLogger)).GetLogger<CcidReaderApi>();
            RequestsFactory = ThrowIf.ArgumentIsNull(requestsFactory, nameof(requestsFactory));
        }

        public string ReaderName { get; }

        public IRequestsFactory RequestsFactory { get; }

        public void Connect(AccessMode accessMode, ProtocolId protocol)
        {
            _communicationProvider.Connect(ReaderName, accessMode, protocol);
        }

        public void Reconnect(AccessMode accessMode, ProtocolId protocol, CardAction cardAction)
        {
            _communicationProvider.Reconnect(ReaderName, accessMode, protocol, cardAction);
        }

        public void Disconnect(CardAction cardAction)
        {
            _communicationProvider.Disconnect(ReaderName, cardAction);
        }

        public void SendRequest(IRequest request)
        {
            // Only the reader name is logged; the request's bytes are not.
            _logger.Debug($"Sending request to {ReaderName}");
            _communicationProvider.SendRequest(ReaderName, request);
        }
    }
}
