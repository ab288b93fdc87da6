/*
 * Contract for talking to one named reader: it adds the reader's name, a requests factory and
 * request sending to the communication contract.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Responses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs
{
    internal interface IReaderApi : ICommunicationAPI
    {
        string ReaderName { get; }
        IRequestsFactory RequestsFactory { get; }
        void SendRequest(IRequest request);
    }
}
