/*
 * Runs a background loop that lists local HID devices through HidSharp, wraps each one through the
 * factory, and diffs the result against the previous poll to raise Connected and Disconnected
 * events. Start and Stop own the loop, and the wait between polls comes from the derived
 * ReleaseWhenPollingRequired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.HumanInterfaceDevice
{
    /// <summary>
    /// Polls the local HID device list and reports the devices that arrived or left since the last
    /// poll; a derived strategy decides when the next poll is due.
    /// </summary>
    internal abstract class TrackingStrategy
    {
        /// <summary>
        /// Device identity in Update relies on the equality of the IDevice objects this factory
        /// creates.
        /// </summary>
        private readonly IParametrizedFactory<HidDevice, IDevice> _factory;
        /// <summary>
        /// Starts empty, so the first poll reports every present device as Connected. It survives
        /// Stop, so a later Start reports only changes.
        /// </summary>
        private List<IDevice> _devices = new List<IDevice>();
        private CancellationTokenSource _cancellationSource;
        private Task _tracking;

        public event EventHandler<DeviceStateChangeEventArgs> DeviceStateChanged;

        protected TrackingStrategy(IParametrizedFactory<HidDevice, IDevice> factory)
        {
            _factory = ThrowIf.ArgumentIsNull(factory, nameof(factory));
        }

        public abstract Task ReleaseWhenPollingRequired(CancellationToken cancellationToken);

        public void Start()
        {
            // A second Start while the loop is running does nothing.
            if (_tracking != null)
            {
                return;
            }

            _cancellationSource = new CancellationTokenSource();
            var token = _cancellationSource.Token;
            _tracking = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // Polls before the first wait, so devices present at Start are reported at
                    // once.
                    Update(DeviceList.Local.GetHidDevices().Select(_factory.Create).ToList());
                    try
                    {
                        await ReleaseWhenPollingRequired(token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation during the wait ends the task normally, so Stop's Wait does
                        // not throw for it.
                        return;
                    }
                }
            });
        }

        public void Stop()
        {
            if (_tracking == null)
            {
                return;
            }

            // Cancels, then waits for the loop to finish before disposing the source that the
            // loop's token belongs to. An exception from a poll resurfaces here as an
            // AggregateException.
            _cancellationSource.Cancel();
            _tracking.Wait();
            _cancellationSource.Dispose();
            // Clearing the task lets Start run again.
            _tracking = null;
        }

        /// <summary>
        /// Compares one poll with the last and raises an event for each device that arrived or left.
        /// </summary>
        internal void Update(IReadOnlyCollection<IDevice> devices)
        {
            var previous = _devices;
            _devices = devices.ToList();
            // Disconnected events come before Connected ones: with {A, B} before and {B, C} now, A
            // is reported gone and then C new. When Update is called from the loop, handlers run
            // on the polling task's thread.
            foreach (var device in previous.Where(d => !devices.Contains(d)))
            {
                DeviceStateChanged?.Invoke(this, new DeviceStateChangeEventArgs(device, DeviceState.Disconnected));
            }

            foreach (var device in devices.Where(d => !previous.Contains(d)))
            {
                DeviceStateChanged?.Invoke(this, new DeviceStateChangeEventArgs(device, DeviceState.Connected));
            }
        }
    }
}
