using System;
using System.Collections.Generic;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.SmartCardConnection
{
    /// <summary>
    /// A connection to one reader, and to its card unless it is Direct.
    /// </summary>
    internal interface ISmartCardConnection : IDisposable
    {
        bool IsInvalid { get; }

        bool IsClosed { get; }

        AccessMode AccessMode { get; }

        ProtocolId ActiveProtocol { get; }

        /// <summary>
        /// What disposing the connection does to the card.
        /// </summary>
        CardAction CardActionOnDispose { set; }

        /// <summary>
        /// The card's answer to reset.
        /// </summary>
        byte[] Atr { get; }

        /// <summary>
        /// The card's state as SCardStatus reports it.
        /// </summary>
        uint State { get; }

        void Reconnect(CardAction cardAction, AccessMode accessMode, ProtocolId protocol);

        byte[] Transmit(byte[] command);

        /// <summary>
        /// Sends a command to the reader itself through its escape control code.
        /// </summary>
        byte[] SendEscapeCommand(byte[] command);

        byte[] Control(uint controlCode, byte[] command);

        byte[] GetAttribute(SmartCardAttributeId attributeId);

        void SetAttribute(SmartCardAttributeId attributeId, IEnumerable<byte> value);
    }
}
