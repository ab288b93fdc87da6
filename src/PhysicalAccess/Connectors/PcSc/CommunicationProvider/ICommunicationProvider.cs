/*
 * Every call except RenewContext names its reader, so callers never hold a card handle. Connect
 * opens the connection that the data, attribute and request calls for the same name then use, and
 * Disconnect and Reconnect take a CardAction that says what happens to the card.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider
{
    /// <summary>
    /// Talks to readers by name: one connection per reader over one PC/SC context.
    /// </summary>
    internal interface ICommunicationProvider
    {
        void Connect(string pcscReaderName, AccessMode mode, ProtocolId protocol);

        void Disconnect(string pcscReaderName, CardAction actionOnDispose);

        void Reconnect(string pcscReaderName, AccessMode mode, ProtocolId protocol, CardAction actionOnDispose);

        void SendRequest(string pcscReaderName, IRequest request);

        byte[] Transmit(string pcscReaderName, byte[] rawBytes);

        byte[] Control(string pcscReaderName, uint controlCode, byte[] rawBytes);

        byte[] GetAttrib(string pcscReaderName, SmartCardAttributeId attrId);

        void SetAttrib(string pcscReaderName, SmartCardAttributeId attrId, byte[] attrVal);

        void RenewContext();
    }
}
