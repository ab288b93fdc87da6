/*
 * Follows ReadersService through its events while the StandIn readers file is rewritten to add a
 * hot-plugged reader, insert and remove its card, and then remove the reader again. A second test
 * checks ActionProgressController: it refuses Start before SetAction and a second Start, refuses
 * Wait before Start, raises progress reports, and lets a cancellation surface from Wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using Xunit;

namespace QuaroFen.Tortenix.Workbench.Core.Tests
{
    public class ReadersServiceTests
    {
        private const string Hotplug = "HID Hotplug Reader 0";

        [Fact]
        public void ReadersAndCardsComeAndGo()
        {
            using var core = new WorkbenchCore();
            var service = core.ReadersService;
            var events = new List<string>();
            // Handlers and Seen both lock the list because the events may be raised off the test
            // thread.
            service.ReaderAdded += (_, r) => { lock (events) events.Add($"added {r.Name}"); };
            service.ReaderRemoved += (_, r) => { lock (events) events.Add($"removed {r.Name}"); };
            // Convert.ToHexString writes uppercase hex, so this text matches CardAtr.
            service.SmartCardPresented += (_, c) => { lock (events) events.Add($"card {Convert.ToHexString(c.Atr.ToArray())}"); };
            bool Seen(string e)
            {
                lock (events)
                {
                    return events.Contains(e);
                }
            }

            service.Start();
            Assert.True(service.WaitForReaderToAppear(StandIn.WithCard, 5000, out var withCard));
            Assert.True(SpinWait.SpinUntil(() => Seen($"card {StandIn.CardAtr}"), 5000));
            Assert.NotNull(withCard.SmartCard);
            // WaitForReaderToAppear also looks readers up by serial; with a timeout of 0 it only
            // checks, and the hot-plugged reader is not there yet.
            Assert.False(service.WaitForReaderToAppear("SNHOT", 0, out _));
            lock (events)
            {
                // Cleared so that the order check at the end sees only events caused by the
                // hot-plugged reader.
                events.Clear();
            }

            try
            {
                // The last field holds the ATR, and an empty field means no card is present.
                StandIn.WriteReaders($"{Hotplug}|HID|AVIATOR|SNHOT|Hotplug|");
                Assert.True(service.WaitForReaderToAppear("SNHOT", 5000, out var hotplug));
                Assert.Null(hotplug.SmartCard);

                StandIn.WriteReaders($"{Hotplug}|HID|AVIATOR|SNHOT|Hotplug|{StandIn.CardAtr}");
                Assert.True(SpinWait.SpinUntil(() => Seen($"card {StandIn.CardAtr}"), 5000));
                Assert.Equal(Convert.FromHexString(StandIn.CardAtr), hotplug.SmartCard.Atr);

                StandIn.WriteReaders($"{Hotplug}|HID|AVIATOR|SNHOT|Hotplug|");
                Assert.True(SpinWait.SpinUntil(() => hotplug.SmartCard == null, 5000));
            }
            finally
            {
                // Runs even when a check fails, so later tests see only the base readers.
                StandIn.WriteReaders();
            }

            Assert.True(service.WaitForReaderToDisappear(Hotplug, 5000));
            Assert.True(SpinWait.SpinUntil(() => Seen($"removed {Hotplug}"), 5000));
            Assert.DoesNotContain(service.Readers, r => r.Name == Hotplug);
            lock (events)
            {
                // Exactly three events are raised, in this order.
                Assert.Equal(new[] { $"added {Hotplug}", $"card {StandIn.CardAtr}", $"removed {Hotplug}" }, events);
            }

            // After Dispose the service still answers from its reader list. The using statement
            // then disposes the core a second time.
            core.Dispose();
            Assert.True(service.WaitForReaderToAppear(StandIn.WithCard, 0, out _));
        }

        [Fact]
        public void ControllerStartsCancelsAndWaits()
        {
            var controller = new ActionProgressController();
            var source = new CancellationTokenSource();
            var totals = new List<long>();
            var phases = new List<PhaseProgress>();
            controller.TotalProgressChanged += (_, p) => totals.Add(p.Value);
            controller.PhaseProgressChanged += (_, p) => phases.Add(p);
            // Start refuses to run until SetAction has supplied an action.
            Assert.Throws<InvalidOperationException>(() => controller.Start());

            controller.SetAction(() =>
            {
                var progress = new PercentageProgress<long>(50);
                var reporter = new Progress<PercentageProgress<long>>(p =>
                {
                    controller.ReportPhaseProgress(UpdatePhase.Configuration, p);
                    controller.ReportTotalProgress(p);
                });
                // The same PercentageProgress instance is changed and reported 50 times, with
                // values 1 to 50 out of 50.
                for (progress.Value = 1; progress.Value <= 50; progress.Value++)
                {
                    ((IProgress<PercentageProgress<long>>)reporter).Report(progress);
                }

                // After reporting, the action blocks until the token is cancelled and then throws
                // OperationCanceledException, which Wait rethrows.
                source.Token.WaitHandle.WaitOne();
                source.Token.ThrowIfCancellationRequested();
            }, source);
            // Wait refuses to run before Start.
            Assert.Throws<InvalidOperationException>(() => controller.Wait());

            controller.Start();
            // An action that is already running cannot be started again.
            Assert.Throws<InvalidOperationException>(() => controller.Start());
            controller.Cancel();

            Assert.Throws<OperationCanceledException>(() => controller.Wait());
            // Every report was raised, in order, before the action ended.
            Assert.Equal(Enumerable.Range(1, 50).Select(v => (long)v), totals);
            // The last phase report is 50 of 50, which is 100 percent.
            Assert.Equal(100, phases[^1].PercentageCompletion);
        }
    }
}
