using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs
{
    /// <summary>
    /// Opens, renews and closes the connection to the API's own reader.
    /// </summary>
    internal interface ICommunicationAPI
    {
        void Connect(AccessMode accessMode, ProtocolId protocol);

        void Reconnect(AccessMode accessMode, ProtocolId protocol, CardAction cardAction);

        void Disconnect(CardAction cardAction);
    }
}
