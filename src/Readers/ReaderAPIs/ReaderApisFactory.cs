/*
 * Creates reader APIs by family. Each new instance gets the one message builder and diagnostic
 * logger this factory holds, plus the reader name and communication provider that the caller
 * passes.
 */
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Utils;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs
{
    internal class ReaderApisFactory : IReaderApisFactory
    {
        private readonly IMessageBuilder _messageBuilder;
        private readonly IDiagnosticLogger _diagnosticLogger;

        public ReaderApisFactory(IMessageBuilder messageBuilder, IDiagnosticLogger diagnosticLogger)
        {
            // Nothing is checked here, so a null builder or logger is handed on to every API
            // created.
            _messageBuilder = messageBuilder;
            _diagnosticLogger = diagnosticLogger;
        }

        public IReaderApi CreateAviatorReaderApi(string readerName, ICommunicationProvider communicationProvider)
        {
            // Each call builds a new instance, so two calls for the same reader name give two
            // separate APIs over the same provider.
            return new AviatorReaderApi(readerName, _messageBuilder, communicationProvider, _diagnosticLogger);
        }

        public IReaderApi CreateApolloReaderApi(string readerName, ICommunicationProvider communicationProvider)
        {
            return new ApolloReaderApi(readerName, _messageBuilder, communicationProvider, _diagnosticLogger);
        }
    }
}
