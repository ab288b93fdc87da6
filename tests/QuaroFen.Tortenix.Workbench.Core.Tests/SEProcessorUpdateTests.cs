/*
 * Runs the SE processor update on the SN5127SE reader through ReaderUpdateService and checks the
 * output files the StandIn device writes. Prepare applies known polling and BLE settings and
 * deletes earlier firmware output. After each run, whether it succeeds or fails, AssertRestored
 * checks that the settings file is as before, that the reader is back, and that no SE Processor
 * slot remains. UpdateTests.Lines builds the input files, and UpdateTests.Run runs the action and
 * returns the phases and total progress it reported.
 */
using System;
using System.IO;
using System.Linq;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update;
using Xunit;

namespace QuaroFen.Tortenix.Workbench.Core.Tests
{
    public class SEProcessorUpdateTests
    {
        /// <summary>
        /// The serial of the Apollo5127ForSe reader in StandIn.
        /// </summary>
        private const string Serial = "SN5127SE";
        private const string SEProcessorAtr = "3B959680B1FE551FC7477261636513";
        /// <summary>
        /// The exact expected contents of the settings file after a restore, trailing newline
        /// included.
        /// </summary>
        private const string Protocols = "10=01\n11=00\n12=01\n13=00\n14=01\n15=00\n16=00\n17=00\n18=01\n";

        [Fact]
        public void SEProcessorIsUpdatedAndTheReaderRestored()
        {
            using var core = new WorkbenchCore();
            string protocolsDuringUpdate = null;
            Prepare(core);
            // When the SE processor slot presents its card, the settings file is read once,
            // through ??=, to capture the settings in force during the update.
            core.ReadersService.SmartCardPresented += (_, card) =>
            {
                if (Convert.ToHexString(card.Atr.ToArray()) == SEProcessorAtr)
                {
                    protocolsDuringUpdate ??= File.ReadAllText(StandIn.OutFile($"{Serial}.items"));
                }
            };

            // Firmware lines alternate a command with its expected reply, and the assemblies lines
            // hold hex fields separated by a space.
            var (phases, totals) = UpdateTests.Run(core.ReaderUpdateService.CreateUpdateSeProcessorAction(Serial,
                UpdateTests.Lines("00D6000004 01020304", "9000", "00D6000404 05060708", "9000"),
                UpdateTests.Lines("0400 AABBCCDD", "0200 EEFF")));

            Assert.Equal(new[] { UpdatePhase.SEProcessorFirmware, UpdatePhase.SEProcessorAssemblies }, phases);
            Assert.Equal(200, totals[^1].Total);
            // The firmware output holds only the command bytes, in order and without spaces; the
            // reply lines are not written.
            Assert.Equal(Convert.FromHexString("00D600000401020304" + "00D600040405060708"), File.ReadAllBytes(StandIn.OutFile($"{Serial}.se-firmware")));
            // The assemblies output holds the bytes that follow the first field of each line.
            Assert.Equal(Convert.FromHexString("AABBCCDDEEFF"), File.ReadAllBytes(StandIn.OutFile($"{Serial}.assemblies")));
            Assert.NotNull(protocolsDuringUpdate);
            // While the update runs, no setting in the file is enabled.
            Assert.DoesNotContain("=01", protocolsDuringUpdate);
            AssertRestored(core);
        }

        [Fact]
        public void CorruptFilesFailAndTheReaderIsRestored()
        {
            using var core = new WorkbenchCore();
            Prepare(core);

            // The second assemblies line is rejected, and the failure arrives as a
            // ReaderUpdateException wrapping another one.
            var failure = Assert.Throws<ReaderUpdateException>(() => UpdateTests.Run(core.ReaderUpdateService.CreateUpdateSeProcessorAction(Serial,
                UpdateTests.Lines("00D6000004 01020304", "9000"),
                UpdateTests.Lines("0400 AABBCCDD", "0500 112233"))));

            Assert.IsType<ReaderUpdateException>(failure.InnerException);
            // The first assemblies line was written before the failure.
            Assert.Equal(Convert.FromHexString("AABBCCDD"), File.ReadAllBytes(StandIn.OutFile($"{Serial}.assemblies")));
            AssertRestored(core);

            // A firmware command without its expected response line fails before the assemblies.
            Prepare(core);
            // The last command has no reply line after it.
            failure = Assert.Throws<ReaderUpdateException>(() => UpdateTests.Run(core.ReaderUpdateService.CreateUpdateSeProcessorAction(Serial,
                UpdateTests.Lines("00D6000004 01020304", "9000", "00D6000404 05060708"),
                UpdateTests.Lines("0400 AABBCCDD"))));

            Assert.Contains("Corrupted", failure.InnerException.Message);
            // Only the first command, which had its reply line, reached the firmware output.
            Assert.Equal(Convert.FromHexString("00D600000401020304"), File.ReadAllBytes(StandIn.OutFile($"{Serial}.se-firmware")));
            AssertRestored(core);
        }

        /// <summary>
        /// Some protocols enabled and some not, and no SE processor output yet.
        /// </summary>
        private static void Prepare(WorkbenchCore core)
        {
            // The property is read only for its side effect; its value is discarded.
            _ = core.ReaderUpdateService;
            // Prepare runs twice in one test, so the reader must be back after each restore.
            Assert.True(core.ReadersService.WaitForReaderToAppear(Serial, 5000, out var reader));
            var model = (BaseReaderModel)reader;
            // The capabilities are used over a Direct connection, which needs no card.
            model.Connect(AccessMode.Direct, ProtocolId.Undefined);
            var polling = model.GetCapabilities<IContactlessPollingConfigurationCapabilities>();
            polling.SetIso14443AEnable(true);
            polling.SetIso14443BEnable(false);
            polling.SetIso15693Enable(true);
            polling.SetFeliCaEnable(false);
            polling.SetiClass14443BEnable(true);
            polling.SetiClass15693Enable(false);
            polling.SetProxEnable(false);
            polling.SetConfigCardsEnable(false);
            model.GetCapabilities<IBleCapabilities>().SetBleEnable(true);
            model.Disconnect(CardAction.Leave);
            // Deleting the old firmware output means the later checks see only bytes from this
            // run.
            File.Delete(StandIn.OutFile($"{Serial}.se-firmware"));
        }

        private static void AssertRestored(WorkbenchCore core)
        {
            // The settings are back as they were before the update.
            Assert.Equal(Protocols, File.ReadAllText(StandIn.OutFile($"{Serial}.items")));
            using var context = StandIn.ContextFactory().Create();
            // The reader restarts once more, without its SE processor slot.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => context.ListReaders().Contains(StandIn.Apollo5127ForSe), 5000));
            // Neither the service nor the PC/SC reader list still shows an SE Processor slot.
            Assert.DoesNotContain(core.ReadersService.Readers, r => r.Name.EndsWith("SE Processor"));
            Assert.DoesNotContain(context.ListReaders(), name => name.EndsWith("SE Processor"));
        }
    }
}
