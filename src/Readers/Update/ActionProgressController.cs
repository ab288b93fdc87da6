/*
 * Holds one update action and runs it on a dedicated thread. The action reports through the Report
 * methods, which raise the three events on that same thread. Call SetAction, then Start once, then
 * Wait. Cancel only signals the source the action was given; the action decides when to stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update
{
    /// <summary>
    /// Runs one update action on its own task and raises its progress as events. The action runs
    /// under a synchronization context that delivers Progress reports at once, in order, so that
    /// every report has been raised by the time the action ends.
    /// </summary>
    internal class ActionProgressController : IActionProgressController, IActionProgress
    {
        private Action _action;
        private CancellationTokenSource _cancellationSource;
        private Task _task;

        public event EventHandler<PercentageProgress<long>> TotalProgressChanged;

        public event EventHandler<UpdatePhase> PhaseStarted;

        public event EventHandler<PhaseProgress> PhaseProgressChanged;

        public void SetAction(Action action, CancellationTokenSource cancellationSource)
        {
            // A later call replaces both values; Start only checks that an action has been set.
            _action = action ?? throw new ArgumentNullException(nameof(action));
            _cancellationSource = cancellationSource ?? throw new ArgumentNullException(nameof(cancellationSource));
        }

        public IActionProgressController Start()
        {
            if (_action == null)
            {
                throw new InvalidOperationException("No action has been set.");
            }

            if (_task != null)
            {
                throw new InvalidOperationException("The action has already been started.");
            }

            // LongRunning gives the action a thread of its own. CancellationToken.None means the
            // task is never cancelled before it runs, so stopping is left to the action watching
            // the source passed to SetAction.
            _task = Task.Factory.StartNew(() =>
            {
                // Progress<T> captures SynchronizationContext.Current when it is built. A Progress
                // created inside the action therefore posts to this context, and its handler runs
                // inline on the action's thread instead of on the thread pool.
                SynchronizationContext.SetSynchronizationContext(new ImmediateSynchronizationContext());
                _action();
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return this;
        }

        public IActionProgressController Cancel()
        {
            // Before SetAction there is no source, and this does nothing.
            _cancellationSource?.Cancel();
            return this;
        }

        /// <summary>
        /// Blocks until the action ends; its failure is thrown here.
        /// </summary>
        public IActionProgressController Wait()
        {
            if (_task == null)
            {
                throw new InvalidOperationException("The action has not been started.");
            }

            // GetResult rethrows the action's own exception rather than an AggregateException.
            _task.GetAwaiter().GetResult();
            return this;
        }

        public void ReportTotalProgress(PercentageProgress<long> progress)
        {
            // Handlers get a fresh copy, so later changes the reporter makes to its own object do
            // not reach them.
            TotalProgressChanged?.Invoke(this, new PercentageProgress<long>(progress.Total) { Value = progress.Value });
        }

        public void ReportPhaseProgress(UpdatePhase phase, PercentageProgress<long> progress)
        {
            PhaseProgressChanged?.Invoke(this, new PhaseProgress(phase, progress.PercentageCompletion));
        }

        public void ReportPhaseStarted(UpdatePhase phase)
        {
            PhaseStarted?.Invoke(this, phase);
        }

        private sealed class ImmediateSynchronizationContext : SynchronizationContext
        {
            /// <summary>
            /// The base Post queues the callback to the thread pool. Running it here keeps reports
            /// in order and finished by the time Post returns.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => callback(state);
        }
    }
}
