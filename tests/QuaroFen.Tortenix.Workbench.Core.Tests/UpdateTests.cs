/*
 * Tests for the reader update service: firmware and configuration loads, custom configuration
 * scripts, cancellation and refused updates. Run subscribes to an action's phase and
 * total-progress events, starts it, blocks until it ends, and returns the phases seen plus each
 * total tagged with the phase current when it arrived. Results are checked through the files under
 * StandIn.OutFile and by watching the reader leave and reappear. The cancellation tests use
 * CancellingStream, which calls Cancel after the first read, so cancelling happens while loading
 * is under way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update;
using Xunit;

namespace QuaroFen.Tortenix.Workbench.Core.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void FirmwareIsLoadedAndTheReaderRestarts()
        {
            using var core = new WorkbenchCore();
            // Seeded by its length, so every run loads the same 5000 bytes.
            var firmware = RandomBytes(5000);
            var removed = new List<string>();
            // The reader must be reported removed, which shows that the restart after flashing
            // took place.
            core.ReadersService.ReaderRemoved += (_, r) => removed.Add(r.SerialNumber);

            var (phases, totals) = Run(core.ReaderUpdateService.CreateUpdateFirmwareAction("SN5127", new MemoryStream(firmware)));

            Assert.Equal(firmware, File.ReadAllBytes(StandIn.OutFile("SN5127.firmware")));
            Assert.Equal(new[] { UpdatePhase.CoreFirmware, UpdatePhase.CoreFirmwareFlash }, phases);
            // Loading is three quarters of the total, flashing the last quarter.
            var loading = totals.Where(t => t.Phase == UpdatePhase.CoreFirmware).Select(t => t.Total).ToList();
            // OrderBy is a stable sort, so this equality holds only if the loading totals never go
            // down.
            Assert.Equal(loading.OrderBy(t => t), loading);
            // Loading ends at 75 of 100, and only flashing raises the total to 100.
            Assert.Equal(75, loading[^1]);
            Assert.Equal(100, totals.Max(t => t.Total));
            Assert.Contains("SN5127", removed);
            // After the restart the same serial number has to come back within the 5000 timeout.
            Assert.True(core.ReadersService.WaitForReaderToAppear("SN5127", 5000, out _));
        }

        [Fact]
        public void ConfigurationIsLoaded()
        {
            using var core = new WorkbenchCore();
            var configuration = RandomBytes(700);

            var (phases, totals) = Run(core.ReaderUpdateService.CreateUpdateConfigurationAction(StandIn.Apollo5127, new MemoryStream(configuration)));

            Assert.Equal(configuration, File.ReadAllBytes(StandIn.OutFile("SN5127.configuration")));
            Assert.Equal(new[] { UpdatePhase.Configuration }, phases);
            // Here the total counts bytes, so it ends at the 700 bytes loaded rather than at a
            // percentage.
            Assert.Equal(700, totals[^1].Total);
        }

        [Fact]
        public void CustomConfigurationWritesItemsAndStopsAtAnUnexpectedAnswer()
        {
            using var core = new WorkbenchCore();
            // The script alternates a command line with the response line expected for it, so
            // these four lines are two writes.
            Run(core.ReaderUpdateService.CreateUpdateCustomConfigurationAction("SN5127", Lines("FF9A0211 01 01", "9000", "FF9A0218 01 01", "9000")));

            // Applying the settings restarts the reader.
            Assert.True(core.ReadersService.WaitForReaderToDisappear("SN5127", 5000));
            Assert.True(core.ReadersService.WaitForReaderToAppear("SN5127", 5000, out var reader));
            var model = (BaseReaderModel)reader;
            // A direct connection without a card lets the test read back the two settings the
            // script enabled.
            model.Connect(AccessMode.Direct, ProtocolId.Undefined);
            Assert.True(model.GetCapabilities<IContactlessPollingConfigurationCapabilities>().GetIso14443BEnable());
            Assert.True(model.GetCapabilities<IBleCapabilities>().GetBleEnable());
            model.Disconnect(CardAction.Leave);

            // Item 01 is read-only, so the reader answers 6A 88 where 90 00 was expected.
            var failure = Assert.Throws<ReaderUpdateException>(() => Run(core.ReaderUpdateService.CreateUpdateCustomConfigurationAction("SN5127", Lines("FF9A0201 01 41", "9000"))));
            // Progress is still 0 % because the first and only command failed.
            Assert.Contains("failed at 0 %", failure.Message);
            Assert.Contains("6A88", failure.Message);

            // A command line without its expected response line fails the update.
            failure = Assert.Throws<ReaderUpdateException>(() => Run(core.ReaderUpdateService.CreateUpdateCustomConfigurationAction("SN5127", Lines("FF9A0218 01 00", "9000", "FF9A0211 01 00"))));
            // With three lines, the last command has no expected response, and the message reports
            // the script as corrupted.
            Assert.Contains("Corrupted", failure.Message);
        }

        [Fact]
        public void CancelledCustomConfigurationFails()
        {
            using var core = new WorkbenchCore();
            IActionProgressController action = null;
            // The lambda captures the variable action, which is assigned on the next line; it runs
            // only at the first read inside Start, by which time action is set.
            var source = new CancellingStream(Encoding.ASCII.GetBytes("FF9A021801 00\n9000\nFF9A021101 00\n9000\n"), () => action.Cancel());
            action = core.ReaderUpdateService.CreateUpdateCustomConfigurationAction("SN5127", source);

            var failure = Assert.Throws<ReaderUpdateException>(() => action.Start().Wait());

            // The cancellation is kept as the inner exception, so callers can tell it apart from a
            // reader error.
            Assert.IsAssignableFrom<OperationCanceledException>(failure.InnerException);
        }

        [Fact]
        public void UpdatesUsersCannotHaveAreRefused()
        {
            using var core = new WorkbenchCore();

            Assert.Equal("Update isn't supported for this reader",
                Assert.Throws<ReaderUpdateException>(() => core.ReaderUpdateService.CreateUpdateFirmwareAction("SN5022", new MemoryStream())).Message);
            Assert.Equal("Reader id:SN0000 has not been recognized",
                Assert.Throws<ReaderUpdateException>(() => core.ReaderUpdateService.CreateUpdateConfigurationAction("SN0000", new MemoryStream())).Message);
        }

        [Fact]
        public void CancelledFirmwareLoadFailsAndReleasesTheReader()
        {
            using var core = new WorkbenchCore();
            // Snapshot of the previous output, or null if there is none, so the check below
            // requires a cancelled load to leave it exactly as it was.
            var before = File.Exists(StandIn.OutFile("SN5127.firmware")) ? File.ReadAllBytes(StandIn.OutFile("SN5127.firmware")) : null;
            IActionProgressController action = null;
            var source = new CancellingStream(RandomBytes(20000), () => action.Cancel());
            action = core.ReaderUpdateService.CreateUpdateFirmwareAction("SN5127", source);

            var failure = Assert.Throws<ReaderUpdateException>(() => action.Start().Wait());

            Assert.IsAssignableFrom<OperationCanceledException>(failure.InnerException);
            Assert.Equal(before, File.Exists(StandIn.OutFile("SN5127.firmware")) ? File.ReadAllBytes(StandIn.OutFile("SN5127.firmware")) : null);
            // A fresh provider has to be able to connect directly, which fails unless the
            // cancelled action released the reader.
            var other = StandIn.Provider();
            other.Connect(StandIn.Apollo5127, AccessMode.Direct, ProtocolId.Undefined);
            other.Disconnect(StandIn.Apollo5127, CardAction.Leave);
        }

        internal static (List<UpdatePhase> Phases, List<(UpdatePhase Phase, long Total)> Totals) Run(IActionProgressController action)
        {
            var phases = new List<UpdatePhase>();
            var totals = new List<(UpdatePhase, long)>();
            action.PhaseStarted += (_, phase) => phases.Add(phase);
            // Tags each total with the latest phase; this assumes a phase has started before any
            // total arrives, or phases[^1] throws on the empty list.
            action.TotalProgressChanged += (_, total) => totals.Add((phases[^1], total.Value));
            action.Start().Wait();
            return (phases, totals);
        }

        /// <summary>
        /// Joins the lines with newlines and ends the last one too, as the script reader receives
        /// them.
        /// </summary>
        internal static Stream Lines(params string[] lines) => new MemoryStream(Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n"));

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            // Seeding Random with the count keeps the data deterministic for a given size.
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Calls back after its first read, while the loading goes on.
        /// </summary>
        private sealed class CancellingStream : MemoryStream
        {
            /// <summary>
            /// Set to null after its first use, so the callback fires only once however many reads
            /// follow.
            /// </summary>
            private Action _afterFirstRead;

            public CancellingStream(byte[] data, Action afterFirstRead) : base(data) => _afterFirstRead = afterFirstRead;

            public override int Read(byte[] buffer, int offset, int count)
            {
                var read = base.Read(buffer, offset, count);
                // Fires after the base read, so the bytes of that first read are already handed to
                // the loader.
                _afterFirstRead?.Invoke();
                _afterFirstRead = null;
                return read;
            }
        }
    }
}
