/*
 * Builds the CCID reader API for the Apollo reader by giving the base class an
 * ApolloRequestsFactory over the given message builder, so requests come from that factory.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Apollo;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Utils;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs
{
    internal class ApolloReaderApi : CcidReaderApi
    {
        /// <summary>
        /// The message builder goes only into the factory; the name, provider and logger pass
        /// straight to the base constructor.
        /// </summary>
        public ApolloReaderApi(string readerName, IMessageBuilder messageBuilder, ICommunicationProvider communicationProvider, IDiagnosticLogger diagnosticLogger) : base(readerName, communicationProvider, diagnosticLogger, new ApolloRequestsFactory(messageBuilder))
        {
        }
    }
}
