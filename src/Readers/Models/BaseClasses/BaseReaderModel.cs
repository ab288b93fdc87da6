/*
 * Holds a reader's identity and forwards connect, reconnect and disconnect to its reader API.
 * Capabilities are built on demand: GetCapabilities asks the virtual CreateCapabilities for the
 * requested interface and throws when it gets null. Subclasses add capabilities by overriding
 * CreateCapabilities and passing unknown types on to the base.
 */
using System;
using QuaroFen.Tortenix.Workbench.Core.Cards.Models;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses
{
    /// <summary>
    /// A reader model: what it is, and its connection and capabilities through its reader API.
    /// </summary>
    internal abstract class BaseReaderModel : IReaderModel
    {
        protected BaseReaderModel(IReaderApi readerApi, IReaderCapabilitiesFactory capabilitiesFactory, ReaderType type, ReaderPlatform platform, string serialNumber)
        {
            ReaderApi = ThrowIf.ArgumentIsNull(readerApi, nameof(readerApi));
            // May be null, as NotSupportedReaderModel passes; then no capability at all is
            // offered.
            CapabilitiesFactory = capabilitiesFactory;
            Type = type;
            Platform = platform;
            // A null serial number becomes empty, so ToString and serial number matching never see
            // null.
            SerialNumber = serialNumber ?? string.Empty;
        }

        public string Name => ReaderApi.ReaderName;

        public string SerialNumber { get; }

        public ReaderType Type { get; }

        public ReaderPlatform Platform { get; }

        public IReaderApi ReaderApi { get; }

        /// <summary>
        /// Set by the readers service as cards come and go; it is null while no card is modelled.
        /// </summary>
        public ICardModel SmartCard { get; set; }

        protected IReaderCapabilitiesFactory CapabilitiesFactory { get; }

        public void Connect(AccessMode accessMode, ProtocolId protocol) => ReaderApi.Connect(accessMode, protocol);

        public void Reconnect(AccessMode accessMode, ProtocolId protocol, CardAction cardAction) => ReaderApi.Reconnect(accessMode, protocol, cardAction);

        public void Disconnect(CardAction cardAction) => ReaderApi.Disconnect(cardAction);

        /// <summary>
        /// The capabilities of type <typeparamref name="T"/>, used over a connection the caller opens.
        /// </summary>
        public T GetCapabilities<T>() where T : class
        {
            // A result of the wrong type also lands here, since the as cast turns it into null.
            return CreateCapabilities(typeof(T)) as T
                   ?? throw new NotSupportedException($"{Name} ({Type}) has no {typeof(T).Name}.");
        }

        protected virtual object CreateCapabilities(Type capabilities)
        {
            // Only the diagnostic interface is known here, built with zero retries and zero delay;
            // any other type, or a null factory, gives null.
            return CapabilitiesFactory != null && capabilities == typeof(ICommonDiagnosticReaderCapabilities)
                ? CapabilitiesFactory.CreateCommonDiagnosticReaderCapabilities(ReaderApi, 0, 0)
                : null;
        }

        public override string ToString() => $"{Name} ({Type}, {Platform}, serial number {SerialNumber})";
    }
}
