/*
 * Builds a reader API from a reader name and a supplied communication provider, with separate
 * creation methods for Aviator and Apollo readers.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs
{
    internal interface IReaderApisFactory
    {
        IReaderApi CreateAviatorReaderApi(string readerName, ICommunicationProvider communicationProvider);

        IReaderApi CreateApolloReaderApi(string readerName, ICommunicationProvider communicationProvider);
    }
}
