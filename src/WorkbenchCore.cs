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

        public WorkbenchCore()
        {
            var diagnosticLogger = new DiagnosticLogger();
            ContextFactory = new SmartCardResourceManagerContextFactory(new PcScApiFactory());
            CommunicationProvider = new CommunicationProvider(ContextFactory, diagnosticLogger);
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

            _hidTracking = new LinuxHidTrackingStrategy(new DeviceFactory(new AppEnvironmentInformationProvider()));
        }

        internal SmartCardResourceManagerContextFactory ContextFactory { get; }

        internal ICommunicationProvider CommunicationProvider { get; }

        internal IModelService ModelService { get; }

        /// <summary>
        /// A HID device arrived or left, while tracking runs.
        /// </summary>
        public event EventHandler<DeviceStateChangeEventArgs> HidDeviceStateChanged
        {
            add => _hidTracking.DeviceStateChanged += value;
            remove => _hidTracking.DeviceStateChanged -= value;
        }

        public void StartHidTracking() => _hidTracking.Start();

        public void StopHidTracking() => _hidTracking.Stop();

        public void Dispose()
        {
            _hidTracking.Stop();
        }
    }
}
