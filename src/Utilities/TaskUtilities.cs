using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroFen.Tortenix.Workbench.Core.Utilities
{
    internal static class TaskUtilities
    {
        /// <summary>
        /// A task that completes with the first event argument the predicate accepts, or is
        /// cancelled with the token; the handler is unsubscribed either way.
        /// </summary>
        public static Task<T> WrapEventToTask<T>(Action<EventHandler<T>> subscribe, Action<EventHandler<T>> unsubscribe, CancellationToken cancellationToken, Func<T, bool> predicate)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<T> handler = null;
            handler = (_, argument) =>
            {
                if (predicate(argument) && completion.TrySetResult(argument))
                {
                    unsubscribe(handler);
                }
            };

            subscribe(handler);
            var registration = cancellationToken.Register(() =>
            {
                if (completion.TrySetCanceled(cancellationToken))
                {
                    unsubscribe(handler);
                }
            });
            completion.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
            return completion.Task;
        }
    }
}
