/*
 * Keeps a live list of reader models and raises events as readers come and go and cards arrive.
 * Start runs Watch on a background thread. Watch loops on GetStatusChange and sends each changed
 * entry either to UpdateReaderList, for the PnP entry, or to UpdateReader. Every change to
 * _readers goes through Change, which pulses the list's monitor so that WaitFor callers recheck.
 * All events fire on the watch thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NLog;
using QuaroFen.Tortenix.Workbench.Core.Cards.Models;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.ResourceManager;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ModelService;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Waits on PC/SC status changes with a context of its own, on its own thread: the reader
    /// list through the PnP notification, and each reader's state. Models are built through the
    /// model service over the shared communication provider.
    /// </summary>
    internal class ReadersService : IReadersService
    {
        /// <summary>
        /// Each status wait lasts at most one second, so Watch rechecks _stopping at least that
        /// often even when Cancel fails.
        /// </summary>
        private const uint StatusChangeTimeout = 1000;
        /// <summary>
        /// A reader whose event state has either of these bits set is treated as removed.
        /// </summary>
        private const uint Gone = CommonReaderState.StateUnknown | CommonReaderState.StateUnavailable;

        private readonly IFactory<ISmartCardResourceManagerContext> _contextFactory;
        private readonly IModelService _modelService;
        private readonly ICommunicationProvider _communicationProvider;
        private readonly ILogger _logger;
        /// <summary>
        /// Also serves as the monitor for WaitFor; every change goes through Change so that blocked
        /// waiters get pulsed.
        /// </summary>
        private readonly List<BaseReaderModel> _readers = new List<BaseReaderModel>();
        private ISmartCardResourceManagerContext _context;
        private Thread _thread;
        /// <summary>
        /// Volatile, so the watch thread sees Stop's request without taking a lock.
        /// </summary>
        private volatile bool _stopping;

        public ReadersService(IFactory<ISmartCardResourceManagerContext> contextFactory, IModelService modelService, ICommunicationProvider communicationProvider, IDiagnosticLogger diagnosticLogger)
        {
            _contextFactory = contextFactory;
            _modelService = modelService;
            _communicationProvider = communicationProvider;
            _logger = diagnosticLogger.GetLogger<ReadersService>();
        }

        public event EventHandler<IReaderModel> ReaderAdded;

        public event EventHandler<IReaderModel> ReaderRemoved;

        public event EventHandler<ICardModel> SmartCardPresented;

        public IEnumerable<IReaderModel> Readers
        {
            get
            {
                // Callers get a copy taken under the lock, so later changes never disturb their
                // enumeration.
                lock (_readers)
                {
                    return _readers.ToArray();
                }
            }
        }

        public void Start()
        {
            if (_thread != null)
            {
                return;
            }

            _stopping = false;
            _context = _contextFactory.Create();
            _thread = new Thread(Watch) { IsBackground = true, Name = nameof(ReadersService) };
            _thread.Start();
        }

        public void Stop()
        {
            if (_thread == null)
            {
                return;
            }

            // Set before cancelling, so the exception that Cancel causes in Watch counts as a stop
            // and is neither logged nor retried.
            _stopping = true;
            try
            {
                _context.Cancel();
            }
            catch (PcScException e)
            {
                _logger.Warn($"Cancelling the status wait failed: {e.Message}");
            }

            // The thread must have ended before its context is disposed.
            _thread.Join();
            _context.Dispose();
            _thread = null;
        }

        public bool WaitForReaderToAppear(string id, int timeoutMs, out IReaderModel readerModel)
        {
            readerModel = WaitFor(() => _readers.FirstOrDefault(r => IsReader(r, id)), timeoutMs);
            return readerModel != null;
        }

        public bool WaitForReaderToDisappear(string id, int timeoutMs)
        {
            // The finder returns the id itself once no reader matches, so a non-null result means
            // the reader is gone: an absent id "A1" returns "A1", and the method returns true.
            return WaitFor(() => _readers.Any(r => IsReader(r, id)) ? null : id, timeoutMs) != null;
        }

        /// <summary>
        /// An id matches either a reader's serial number or its name.
        /// </summary>
        private static bool IsReader(IReaderModel reader, string id) => reader.SerialNumber == id || reader.Name == id;

        private T WaitFor<T>(Func<T> find, int timeoutMs) where T : class
        {
            var clock = Stopwatch.StartNew();
            lock (_readers)
            {
                T found;
                // A timeout of zero or less checks once and returns; otherwise find runs again
                // after every pulse.
                while ((found = find()) == null && clock.ElapsedMilliseconds < timeoutMs)
                {
                    // Wait releases the lock while it blocks. The remaining time is recomputed
                    // each round, never below 1 ms: with a 500 ms timeout and 480 ms gone, it
                    // waits 20 ms.
                    Monitor.Wait(_readers, TimeSpan.FromMilliseconds(Math.Max(1, timeoutMs - clock.ElapsedMilliseconds)));
                }

                return found;
            }
        }

        private void Watch()
        {
            // Only the PnP entry is watched at first; reader entries are added once it reports a
            // change.
            var states = new List<CommonReaderState> { new CommonReaderState { ReaderName = CommonReaderState.PnPNotification } };
            while (!_stopping)
            {
                try
                {
                    if (!_context.GetStatusChange(StatusChangeTimeout, ref states))
                    {
                        continue;
                    }

                    // ToList takes a copy because UpdateReaderList adds and removes entries of
                    // states during this loop.
                    foreach (var state in states.Where(s => (s.EventState & CommonReaderState.StateChanged) != 0).ToList())
                    {
                        // Storing the reported state, minus the changed bit, as the current state
                        // lets the next wait report only later changes.
                        state.CurrentState = state.EventState & ~CommonReaderState.StateChanged;
                        if (state.ReaderName == CommonReaderState.PnPNotification)
                        {
                            UpdateReaderList(states);
                        }
                        else
                        {
                            UpdateReader(state);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (_stopping)
                    {
                        // Stop cancelled the wait.
                        return;
                    }

                    _logger.Error($"Watching readers failed: {e.Message}");
                    // The one-second pause keeps a lasting failure from spinning the loop.
                    Thread.Sleep(1000);
                    // Only a PC/SC failure replaces the context; other errors keep the current
                    // one.
                    if (e is PcScException)
                    {
                        _context.Dispose();
                        _context = _contextFactory.Create();
                    }
                }
            }
        }

        /// <summary>
        /// Watches every reader listed, and drops the ones no longer listed.
        /// </summary>
        private void UpdateReaderList(List<CommonReaderState> states)
        {
            var names = _context.ListReaders();
            foreach (var name in names.Where(n => states.All(s => s.ReaderName != n)))
            {
                states.Add(new CommonReaderState { ReaderName = name });
            }

            // The PnP entry is never removed, and each reader dropped from the list also loses its
            // model.
            foreach (var state in states.Where(s => s.ReaderName != CommonReaderState.PnPNotification && !names.Contains(s.ReaderName)).ToList())
            {
                states.Remove(state);
                RemoveReader(state.ReaderName);
            }
        }

        private void UpdateReader(CommonReaderState state)
        {
            var reader = Find(state.ReaderName);
            var cardPresent = (state.EventState & CommonReaderState.StatePresent) != 0;
            // Removal is checked first, so a reader that is gone is never modelled.
            if ((state.EventState & Gone) != 0)
            {
                RemoveReader(state.ReaderName);
                return;
            }

            if (reader == null)
            {
                // Whether a card is present decides which of the model service's creation paths is
                // used.
                reader = cardPresent
                    ? _modelService.CreateReaderModelWhenCardPresent(state.ReaderName, _communicationProvider)
                    : _modelService.CreateReaderModelWhenCardAbsent(state.ReaderName, _communicationProvider);
                Change(() => _readers.Add(reader));
                _logger.Info($"Reader added: {reader}");
                // Events are raised outside the lock.
                ReaderAdded?.Invoke(this, reader);
            }

            if (!cardPresent)
            {
                // A removed card clears the model, so the next card counts as new whatever its
                // ATR.
                reader.SmartCard = null;
            }
            else if (reader.SmartCard == null || !reader.SmartCard.Atr.SequenceEqual(state.Atr))
            {
                var card = _modelService.CreateCardModel(state.Atr, reader);
                Change(() => reader.SmartCard = card);
                // A null card model is stored without an event; a later change while the card is
                // still present tries again.
                if (card != null)
                {
                    _logger.Info($"Card presented to {reader.Name}: {state.Atr.ToHexString(true)}");
                    SmartCardPresented?.Invoke(this, card);
                }
            }
        }

        private void RemoveReader(string name)
        {
            var reader = Find(name);
            if (reader != null)
            {
                Change(() => _readers.Remove(reader));
                _logger.Info($"Reader removed: {reader}");
                ReaderRemoved?.Invoke(this, reader);
            }
        }

        private BaseReaderModel Find(string name)
        {
            lock (_readers)
            {
                return _readers.FirstOrDefault(r => r.Name == name);
            }
        }

        private void Change(Action change)
        {
            // PulseAll wakes every WaitFor caller so that it runs its finder again.
            lock (_readers)
            {
                change();
                Monitor.PulseAll(_readers);
            }
        }
    }
}
