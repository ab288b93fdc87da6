/*
 * Linux HID tracking strategy that passes the device factory to the base strategy and answers
 * ReleaseWhenPollingRequired with a fixed wait.
 */
using System.Threading;
using System.Threading.Tasks;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using HidSharp;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.HumanInterfaceDevice
{
    /// <inheritdoc />
    internal sealed class LinuxHidTrackingStrategy : TrackingStrategy
    {
        private const int PollingTimeout = 250;

        /// <inheritdoc />
        public LinuxHidTrackingStrategy(IParametrizedFactory<HidDevice, IDevice> factory)
            : base(factory) { }

        /// <inheritdoc />
        public override Task ReleaseWhenPollingRequired(CancellationToken cancellationToken)
        {
            // Completes after 250 ms; if the token is cancelled first, the task ends as canceled
            // instead.
            return Task.Delay(PollingTimeout, cancellationToken);
        }
    }
}
