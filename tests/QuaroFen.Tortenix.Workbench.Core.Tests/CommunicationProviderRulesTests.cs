using System;
using System.Collections.Generic;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.ResourceManager;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.SmartCardConnection;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using Xunit;

namespace QuaroFen.Tortenix.Workbench.Core.Tests
{
    public class CommunicationProviderRulesTests
    {
        private static readonly byte[] GetSerialNumber = { 0xFF, 0x9A, 0x01, 0x02 };

        [Fact]
        public void SharingViolationIsRetriedShared()
        {
            var holder = StandIn.Provider();
            holder.Connect(StandIn.WithCard, AccessMode.Shared, ProtocolId.T0 | ProtocolId.T1);
            var provider = StandIn.Provider();

            // The reader is already held shared by holder, yet the test expects this exclusive
            // connect to succeed and both handles to transmit.
            provider.Connect(StandIn.WithCard, AccessMode.Exclusive, ProtocolId.T0 | ProtocolId.T1);

            // [^2] is the second-to-last byte of the answer, the first status byte; 0x90 is the
            // first half of the success word 90 00.
            Assert.Equal(0x90, provider.Transmit(StandIn.WithCard, GetSerialNumber)[^2]);
            Assert.Equal(0x90, holder.Transmit(StandIn.WithCard, GetSerialNumber)[^2]);
            provider.Disconnect(StandIn.WithCard, CardAction.Leave);
            holder.Disconnect(StandIn.WithCard, CardAction.Leave);
        }

        [Fact]
        public void LostDataIsSentOnceMore()
        {
            var connection = new FlakyConnection();
            var provider = new CommunicationProvider(new ContextFactory(connection), new DiagnosticLogger());
            provider.Connect("reader", AccessMode.Shared, ProtocolId.T1);

            // One queued failure: the first transmit throws and the resend answers 90 00, giving
            // two transmits.
            connection.Failures.Enqueue(PcScError.ScardECommDataLost);
            Assert.Equal(new byte[] { 0x90, 0x00 }, provider.Transmit("reader", GetSerialNumber));
            Assert.Equal(2, connection.Transmits);

            // Two queued failures: transmits three and four both throw, and the second error
            // reaches the caller, so data loss is retried once only.
            connection.Failures.Enqueue(PcScError.ScardECommDataLost);
            connection.Failures.Enqueue(PcScError.ScardECommDataLost);
            Assert.Equal(PcScError.ScardECommDataLost, Assert.Throws<PcScException>(() => provider.Transmit("reader", GetSerialNumber)).PcScError);

            // Any other error is not retried: the fifth transmit throws, and the count stops at 5.
            connection.Failures.Enqueue(PcScError.ScardEInvalidHandle);
            Assert.Throws<PcScException>(() => provider.Transmit("reader", GetSerialNumber));
            Assert.Equal(5, connection.Transmits);
        }

        [Fact]
        public void RequestsGoAsEscapeCommandsInDirectModeOnly()
        {
            foreach (var (mode, expected) in new[] { (AccessMode.Direct, "escape"), (AccessMode.Shared, "transmit"), (AccessMode.Exclusive, "transmit") })
            {
                // Each pass gets a new connection that reports the access mode the provider asks
                // for, so Calls holds one entry per mode.
                var connection = new FlakyConnection { AccessMode = mode };
                var provider = new CommunicationProvider(new ContextFactory(connection), new DiagnosticLogger());
                provider.Connect("reader", mode, ProtocolId.T1);
                var request = new Request(GetSerialNumber);

                provider.SendRequest("reader", request);

                Assert.Equal(expected, Assert.Single(connection.Calls));
                // The test expects the answer to reach the request, which then decodes 90 00
                // without an error.
                Assert.False(request.CheckAndDecodeResponse().IsError);
            }
        }

        [Fact]
        public void ClosedContextIsRenewedAndConnectionsDropped()
        {
            var factory = new CountingFactory();
            var provider = new CommunicationProvider(factory, new DiagnosticLogger());
            provider.Connect(StandIn.WithCard, AccessMode.Shared, ProtocolId.T0 | ProtocolId.T1);
            provider.Connect(StandIn.Apollo5127, AccessMode.Direct, ProtocolId.Undefined);
            // Two readers on one provider share a single context.
            Assert.Single(factory.Created);

            // The only context is disposed, and the next Connect is expected to create a second
            // one.
            factory.Created[0].Dispose();
            provider.Connect(StandIn.Apollo5127, AccessMode.Direct, ProtocolId.Undefined);

            Assert.Equal(2, factory.Created.Count);
            // The connection to WithCard came from the disposed context, so it is expected to be
            // gone and Transmit to throw.
            Assert.Throws<InvalidOperationException>(() => provider.Transmit(StandIn.WithCard, GetSerialNumber));
            provider.Disconnect(StandIn.Apollo5127, CardAction.Leave);
        }

        [Fact]
        public void LoggerIsSilencedAndRestored()
        {
            // Routes every level of every logger to memory, keeping only the message text, so the
            // assertion compares plain strings.
            var memory = new NLog.Targets.MemoryTarget { Layout = "${message}" };
            var configuration = new NLog.Config.LoggingConfiguration();
            configuration.AddRuleForAllLevels(memory);
            NLog.LogManager.Configuration = configuration;
            var logs = new DiagnosticLogger();
            var logger = logs.GetLogger<CommunicationProvider>();

            logs.DisableLogger<CommunicationProvider>();
            logger.Info("silenced");
            logs.GetLogger<DiagnosticLogger>().Info("other logger");
            logs.EnableLogger<CommunicationProvider>();
            logger.Info("restored");

            // "silenced" never appears, and muting one logger leaves the DiagnosticLogger one
            // untouched.
            Assert.Equal(new[] { "other logger", "restored" }, memory.Logs);
            NLog.LogManager.Configuration = null;
        }

        private sealed class CountingFactory : IFactory<ISmartCardResourceManagerContext>
        {
            public List<ISmartCardResourceManagerContext> Created { get; } = new List<ISmartCardResourceManagerContext>();

            public ISmartCardResourceManagerContext Create()
            {
                // Each context comes from StandIn.ContextFactory and is kept in order, so the test
                // can count the contexts and dispose the first.
                Created.Add(StandIn.ContextFactory().Create());
                return Created[^1];
            }
        }

        /// <summary>
        /// Acts as its own factory and context. Create returns this, so every context a provider
        /// makes hands out the one connection given, for any reader name, mode or protocol.
        /// </summary>
        private sealed class ContextFactory : IFactory<ISmartCardResourceManagerContext>, ISmartCardResourceManagerContext
        {
            private readonly ISmartCardConnection _connection;

            public ContextFactory(ISmartCardConnection connection) => _connection = connection;

            public ISmartCardResourceManagerContext Create() => this;

            public bool IsInvalid => false;

            public bool IsClosed => false;

            public IReadOnlyList<string> ListReaders() => new[] { "reader" };

            public bool GetStatusChange(uint timeout, ref List<CommonReaderState> readerStates) => false;

            public void Cancel()
            {
            }

            public ISmartCardConnection AcquireConnectionHandle(string readerName, AccessMode accessMode, ProtocolId protocol) => _connection;

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// A connection that records how commands go, and whose transmissions fail with the queued codes, then answer 90 00.
        /// </summary>
        private sealed class FlakyConnection : ISmartCardConnection
        {
            public Queue<PcScError> Failures { get; } = new Queue<PcScError>();

            public List<string> Calls { get; } = new List<string>();

            /// <summary>
            /// Counts every call, escapes included; the test that reads it makes transmits only.
            /// </summary>
            public int Transmits => Calls.Count;

            public bool IsInvalid => false;

            public bool IsClosed => false;

            public AccessMode AccessMode { get; set; } = AccessMode.Shared;

            public ProtocolId ActiveProtocol => ProtocolId.T1;

            public CardAction CardActionOnDispose { set { } }

            public byte[] Atr => Array.Empty<byte>();

            public uint State => 0;

            public byte[] Transmit(byte[] command)
            {
                Calls.Add("transmit");
                // Each transmit takes one queued failure while any are left, so n queued failures
                // make the next n transmits throw.
                return Failures.Count > 0 ? throw new PcScException(Failures.Dequeue()) : new byte[] { 0x90, 0x00 };
            }

            /// <summary>
            /// Members the tests do not use throw NotSupportedException, so an unexpected call
            /// fails the test.
            /// </summary>
            public void Reconnect(CardAction cardAction, AccessMode accessMode, ProtocolId protocol) => throw new NotSupportedException();

            public byte[] SendEscapeCommand(byte[] command)
            {
                Calls.Add("escape");
                return new byte[] { 0x90, 0x00 };
            }

            public byte[] Control(uint controlCode, byte[] command) => throw new NotSupportedException();

            public byte[] GetAttribute(SmartCardAttributeId attributeId) => throw new NotSupportedException();

            public void SetAttribute(SmartCardAttributeId attributeId, IEnumerable<byte> value) => throw new NotSupportedException();

            public void Dispose()
            {
            }
        }
    }
}
