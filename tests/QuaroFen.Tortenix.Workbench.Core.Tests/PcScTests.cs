/*
 * Drives CommunicationProvider and the resource manager context against the StandIn readers. It
 * covers connecting per reader name, escape commands through Control and Transmit, reconnecting,
 * and refusing calls that come before Connect. It also follows a reader's state through
 * GetStatusChange while the reader restarts, ends a blocking wait with Cancel, and checks the text
 * of PcScError descriptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.SmartCardConnection;
using Xunit;

namespace QuaroFen.Tortenix.Workbench.Core.Tests
{
    public class PcScTests
    {
        /// <summary>
        /// An escape command that both readers answer with their serial followed by 90 00, whether
        /// it arrives through Control or Transmit.
        /// </summary>
        private static readonly byte[] GetSerialNumber = { 0xFF, 0x9A, 0x01, 0x02 };

        [Fact]
        public void ProviderTalksToReadersAndCards()
        {
            var provider = StandIn.Provider();

            // A Direct connection needs no card, which this reader lacks, and its escape commands
            // go through Control.
            provider.Connect(StandIn.Apollo5127, AccessMode.Direct, ProtocolId.Undefined);
            Assert.Equal("SN5127\u0090\0", Encoding.Latin1.GetString(provider.Control(StandIn.Apollo5127, SmartCardConnectionHandle.EscapeControlCode, GetSerialNumber)));
            Assert.Equal("HID", Encoding.ASCII.GetString(provider.GetAttrib(StandIn.Apollo5127, SmartCardAttributeId.VendorName)));
            provider.Disconnect(StandIn.Apollo5127, CardAction.Leave);

            // WithCard holds a card, so a Shared connection with T0 or T1 works and the same
            // command goes through Transmit.
            provider.Connect(StandIn.WithCard, AccessMode.Shared, ProtocolId.T0 | ProtocolId.T1);
            Assert.Equal("SNAVIATOR\u0090\0", Encoding.Latin1.GetString(provider.Transmit(StandIn.WithCard, GetSerialNumber)));
            provider.Reconnect(StandIn.WithCard, AccessMode.Shared, ProtocolId.T1, CardAction.Reset);
            // After the reset the connection uses T1, and the card answers this command with 6E
            // 00.
            Assert.Equal(new byte[] { 0x6E, 0x00 }, provider.Transmit(StandIn.WithCard, new byte[] { 0x00, 0xA4, 0x04, 0x00 }));
            provider.Disconnect(StandIn.WithCard, CardAction.Leave);

            // After Disconnect the reader name has no connection, so Transmit throws.
            Assert.Throws<InvalidOperationException>(() => provider.Transmit(StandIn.WithCard, GetSerialNumber));
            // A Shared connection needs a card, and Apollo5127 has none.
            var noCard = Assert.Throws<PcScException>(() => provider.Connect(StandIn.Apollo5127, AccessMode.Shared, ProtocolId.T0 | ProtocolId.T1));
            Assert.Equal("The operation requires a smart card, but no smart card is currently in the device.", noCard.Message);
        }

        [Fact]
        public void CallsBeforeConnectAreRefused()
        {
            var provider = StandIn.Provider();

            // Every call other than Connect needs an earlier Connect on the same reader name.
            Assert.Throws<InvalidOperationException>(() => provider.Transmit(StandIn.Apollo5127, GetSerialNumber));
            Assert.Throws<InvalidOperationException>(() => provider.Control(StandIn.Apollo5127, SmartCardConnectionHandle.EscapeControlCode, GetSerialNumber));
            Assert.Throws<InvalidOperationException>(() => provider.GetAttrib(StandIn.Apollo5127, SmartCardAttributeId.VendorName));
            Assert.Throws<InvalidOperationException>(() => provider.SetAttrib(StandIn.Apollo5127, SmartCardAttributeId.VendorName, new byte[] { 1 }));
            Assert.Throws<InvalidOperationException>(() => provider.Reconnect(StandIn.Apollo5127, AccessMode.Direct, ProtocolId.Undefined, CardAction.Leave));
        }

        [Fact]
        public void RestartedReaderLeavesAndComesBack()
        {
            using var context = StandIn.ContextFactory().Create();
            // The list is passed by ref, and GetStatusChange writes EventState into each entry.
            var states = new List<CommonReaderState> { new CommonReaderState { ReaderName = StandIn.ApolloGeneric } };
            // A timeout of 0 returns the current state at once; the empty flag shows that no card
            // is present.
            Assert.True(context.GetStatusChange(0, ref states));
            Assert.NotEqual(0u, states[0].EventState & CommonReaderState.StateEmpty);

            var provider = StandIn.Provider();
            provider.Connect(StandIn.ApolloGeneric, AccessMode.Direct, ProtocolId.Undefined);
            // The test expects this escape command to make the reader leave and return; its reply
            // is only the status 90 00.
            Assert.Equal(new byte[] { 0x90, 0x00 }, provider.Control(StandIn.ApolloGeneric, SmartCardConnectionHandle.EscapeControlCode, new byte[] { 0xFF, 0x9A, 0x03, 0x06 }));

            var seen = new List<uint>();
            while (seen.Count < 2)
            {
                // CurrentState is set to the last EventState minus the changed flag, so the next
                // call blocks until the reader differs from that state.
                states[0].CurrentState = states[0].EventState & ~CommonReaderState.StateChanged;
                Assert.True(context.GetStatusChange(5000, ref states));
                // Only the unknown and empty flags are kept, so the two states are easy to
                // compare.
                seen.Add(states[0].EventState & (CommonReaderState.StateUnknown | CommonReaderState.StateEmpty));
            }

            // First the reader is unknown while it is gone, then it is empty again once it is back
            // without a card.
            Assert.Equal(new[] { CommonReaderState.StateUnknown, CommonReaderState.StateEmpty }, seen);
            Assert.Contains(StandIn.ApolloGeneric, context.ListReaders());
        }

        [Fact]
        public void CancelEndsAWaitAndErrorsAreDescribed()
        {
            using var context = StandIn.ContextFactory().Create();
            // The PnPNotification entry watches readers arriving and leaving instead of a single
            // reader.
            var states = new List<CommonReaderState> { new CommonReaderState { ReaderName = CommonReaderState.PnPNotification } };
            context.GetStatusChange(0, ref states);
            states[0].CurrentState = states[0].EventState & ~CommonReaderState.StateChanged;
            // Nothing changes within 100 ms, so the wait returns false.
            Assert.False(context.GetStatusChange(100, ref states));

            // LongRunning gives the blocking call its own thread instead of holding a pool thread.
            var waiting = System.Threading.Tasks.Task.Factory.StartNew(() => context.GetStatusChange(10000, ref states), System.Threading.Tasks.TaskCreationOptions.LongRunning);
            // A cancel reaches only a wait already under way, so it is repeated until the wait ends.
            while (!System.Threading.SpinWait.SpinUntil(() => waiting.IsCompleted, 100))
            {
                context.Cancel();
            }

            // GetResult rethrows the PcScException itself, not wrapped in an AggregateException.
            var cancelled = Assert.Throws<PcScException>(() => waiting.GetAwaiter().GetResult());
            Assert.Equal(PcScError.ScardECancelled, cancelled.PcScError);

            // Outside Windows an unexpected error is described as an unsupported feature; a code the
            // enum does not hold is shown in hex.
            Assert.Equal(PcScError.ScardEUnsupportedFeature.GetErrorDescription(), PcScError.ScardEUnexpected.GetErrorDescription());
            Assert.Equal("System error code: 0x8010002E", ((PcScError)0x8010002E).GetErrorDescription());
        }
    }
}
