/*
 * Wires the library together by hand in its constructor. One diagnostic logger and one PC/SC
 * context factory are shared by the communication provider, the model service and the readers
 * service, and every update manager works through that same readers service. Nothing starts at
 * construction. The first read of ReaderUpdateService starts reader watching, StartHidTracking and
 * StopHidTracking drive HID polling, and Dispose stops both.
 */
using System;
using QuaroFen.Tortenix.Workbench.Core.Cards;
using QuaroFen.Tortenix.Workbench.Core.Cards.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.HumanInterfaceDevice;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.ResourceManager;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Utils;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.ModelService;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager.Implementations.Apollo;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager.Implementations.SEProcessor;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManagers.Implementations.Apollo;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Interop;

namespace QuaroFen.Tortenix.Workbench.Core
{
    /// <summary>
    /// The library's entry: creates its services and hands out what a caller uses. Disposing it
    /// stops what it started.
    /// </summary>
    public sealed class WorkbenchCore : IDisposable
    {
        private readonly TrackingStrategy _hidTracking;
        private readonly IReaderUpdateService _readerUpdateService;
        /// <summary>
        /// Written only under the lock on _readerUpdateService, so concurrent first reads of the
        /// property do not start the readers service twice.
        /// </summary>
        private bool _readersWatched;

        public WorkbenchCore()
        {
            var diagnosticLogger = new DiagnosticLogger();
            // The same context factory instance is also given to the readers service below, which
            // is why it is kept as a property.
            ContextFactory = new SmartCardResourceManagerContextFactory(new PcScApiFactory());
            CommunicationProvider = new CommunicationProvider(ContextFactory, diagnosticLogger);
            // The provider lists are fixed here, so a new model provider takes effect only once it
            // is added to one of these arrays.
            ModelService = new ModelService(
                new ReaderCapabilitiesFactory(),
                new ReaderApisFactory(new MessageBuilder(), diagnosticLogger),
                diagnosticLogger,
                new IConcreteModelProvider[]
                {
                    new ApolloSEProcessorModelProvider(),
                    new OK5127ReaderModelProvider(),
                    new D323SmartcardReaderModelProvider(),
                    new GenericSCReaderModelProvider(),
                    new OK3x21ReaderModelProvider(),
                    new OK5022ReaderModelProvider()
                },
                new IGenericModelProvider[]
                {
                    new GenericApolloReaderModelProvider(),
                    new GenericAviatorReaderModelProvider(),
                    new GenericXchipReaderModelProvider(),
                    new NotRecognizedQuaroFenReaderModelProvider()
                },
                new CardModelFactory(new CardCapabilitiesFactory()));

            ReadersService = new ReadersService(ContextFactory, ModelService, CommunicationProvider, diagnosticLogger);
            // Each update kind gets a single manager, and all four share the readers service built
            // just above.
            _readerUpdateService = new ReaderUpdateService(
                ReadersService,
                new IFirmwareUpdateManager[] { new FirmwareUpdateManager(ReadersService, diagnosticLogger) },
                new IConfigurationUpdateManager[] { new ConfigurationUpdateManager(ReadersService, diagnosticLogger) },
                new ISEProcessorUpdateManager[] { new SEProcessorUpdateManager(ReadersService, diagnosticLogger) },
                new ICustomConfigurationUpdateManager[] { new CustomConfigurationUpdateManager(ReadersService, diagnosticLogger) });

            // HID devices for tracking come from a DeviceFactory that is given the environment
            // provider.
            _hidTracking = new LinuxHidTrackingStrategy(new DeviceFactory(new AppEnvironmentInformationProvider()));
        }

        internal SmartCardResourceManagerContextFactory ContextFactory { get; }

        internal ICommunicationProvider CommunicationProvider { get; }

        internal IModelService ModelService { get; }

        internal IReadersService ReadersService { get; }

        /// <summary>
        /// Updates readers found by serial number or PC/SC name. The first use starts watching
        /// PC/SC for readers.
        /// </summary>
        public IReaderUpdateService ReaderUpdateService
        {
            get
            {
                // The lock object is the readonly service field, set in the constructor and never
                // null.
                lock (_readerUpdateService)
                {
                    if (!_readersWatched)
                    {
                        ReadersService.Start();
                        // The flag is set only after Start returns, so if Start throws, the next
                        // read tries again.
                        _readersWatched = true;
                    }
                }

                return _readerUpdateService;
            }
        }

        /// <summary>
        /// A HID device arrived or left, while tracking runs.
        /// </summary>
        public event EventHandler<DeviceStateChangeEventArgs> HidDeviceStateChanged
        {
            // Handlers go straight to the tracking strategy, so handlers added before
            // StartHidTracking receive its events.
            add => _hidTracking.DeviceStateChanged += value;
            remove => _hidTracking.DeviceStateChanged -= value;
        }

        public void StartHidTracking() => _hidTracking.Start();

        public void StopHidTracking() => _hidTracking.Stop();

        public void Dispose()
        {
            // HID tracking stops first, then the readers service. The readers service is stopped
            // whether or not the getter ever started it, and the flag is not reset.
            _hidTracking.Stop();
            ReadersService.Stop();
        }
    }
}
