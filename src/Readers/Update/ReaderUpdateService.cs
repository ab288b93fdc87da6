/*
 * Turns a request to update a connected reader into a cancellable, progress-reporting action. Each
 * of the four entry points follows the same path. It waits for the reader with the given id, picks
 * the first injected manager of the matching kind that supports that reader model, and pairs a new
 * ActionProgressController with a fresh CancellationTokenSource. Only the setup runs here: the
 * manager call is wrapped in a delegate and passed to SetAction, and the controller is returned to
 * the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Update.UpdateManager;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

#nullable enable

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update
{
    /// <summary>
    /// Keeps no state of its own beyond the injected services and manager lists, so every created
    /// action gets its own controller and token source.
    /// </summary>
    internal class ReaderUpdateService : IReaderUpdateService
    {
        private readonly IReadersService _readersService;

        private readonly IEnumerable<IFirmwareUpdateManager>
            _firmwareUpgradeManagers;

        private readonly IEnumerable<IConfigurationUpdateManager>
            _configurationUpgradeManagers;

        private readonly IEnumerable<ISEProcessorUpdateManager>
            _seProcessorUpgradeManagers;

        private readonly IEnumerable<ICustomConfigurationUpdateManager>
            _customConfigurationUpgradeManagers;

        /// <summary>
        /// Manager lists are stored as given, so their enumeration order decides which manager wins
        /// when several support the same model.
        /// </summary>
        public ReaderUpdateService(IReadersService readersService,
            IEnumerable<IFirmwareUpdateManager> firmwareUpgradeManagers,
            IEnumerable<IConfigurationUpdateManager>
                configurationUpgradeManagers,
            IEnumerable<ISEProcessorUpdateManager>
                seProcessorUpgradeManagers,
            IEnumerable<ICustomConfigurationUpdateManager> customConfigurationUpgradeManagers)
        {
            _readersService = readersService;
            _firmwareUpgradeManagers = firmwareUpgradeManagers;
            _configurationUpgradeManagers = configurationUpgradeManagers;
            _seProcessorUpgradeManagers = seProcessorUpgradeManagers;
            _customConfigurationUpgradeManagers = customConfigurationUpgradeManagers;
        }

        public IActionProgressController CreateUpdateConfigurationAction(string uniqueId, Stream source)
        {
            // A reader that does not show up within the 30000 wait passed to WaitForReaderToAppear
            // ends the request with ReaderUpdateException, and no controller is made.
            if (!_readersService.WaitForReaderToAppear(uniqueId, 30000,
                out IReaderModel readerModel))
                throw new ReaderUpdateException($"Reader id:{uniqueId} has not been recognized");

            // FirstOrDefault stops at the first manager whose IsReaderModelSupported returns true,
            // so later matching managers are never used. An empty list yields null.
            IConfigurationUpdateManager? manager =
                _configurationUpgradeManagers.FirstOrDefault(u => u.IsReaderModelSupported(readerModel));

            if (manager == null)
                throw new ReaderUpdateException("Update isn't supported for this reader");

            ActionProgressController actionProgressHandler = new ActionProgressController();
            CancellationTokenSource cancellationSource = new CancellationTokenSource();

            // The lambda captures manager, readerModel, source and the token, so the stream is
            // neither read nor disposed here and has to stay usable until the manager uses it. The
            // `!` is needed because the compiler cannot carry the earlier null check into the
            // lambda.
            actionProgressHandler.SetAction(
                () => manager!.UpgradeConfiguration(readerModel, source, cancellationSource.Token, actionProgressHandler),
                cancellationSource);

            return actionProgressHandler;
        }

        public IActionProgressController CreateUpdateCustomConfigurationAction(string uniqueId, Stream source)
        {
            // Same wait-and-select flow as the configuration action, but drawn from the custom
            // configuration managers.
            if (!_readersService.WaitForReaderToAppear(uniqueId, 30000,
                out IReaderModel readerModel))
                throw new ReaderUpdateException($"Reader id:{uniqueId} has not been recognized");

            ICustomConfigurationUpdateManager? manager =
                _customConfigurationUpgradeManagers.FirstOrDefault(u => u.IsReaderModelSupported(readerModel));

            if (manager == null)
                throw new ReaderUpdateException("Update isn't supported for this reader");

            ActionProgressController actionProgressHandler = new ActionProgressController();
            CancellationTokenSource cancellationSource = new CancellationTokenSource();

            actionProgressHandler.SetAction(
                () => manager!.UpdateCustomConfiguration(readerModel, source, cancellationSource.Token, actionProgressHandler),
                cancellationSource);

            return actionProgressHandler;
        }

        public IActionProgressController CreateUpdateFirmwareAction(string uniqueId, Stream source)
        {
            if (!_readersService.WaitForReaderToAppear(uniqueId, 30000,
                out IReaderModel readerModel))
                throw new ReaderUpdateException($"Reader id:{uniqueId} has not been recognized");

            IFirmwareUpdateManager? manager =
                _firmwareUpgradeManagers.FirstOrDefault(u => u.IsReaderModelSupported(readerModel));
            if (manager == null)
                throw new ReaderUpdateException("Update isn't supported for this reader");

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            ActionProgressController actionProgressHandler = new ActionProgressController();

            // The token source whose token the manager gets is the one handed to the controller,
            // so anything the controller does with that source reaches the running firmware
            // update.
            actionProgressHandler.SetAction(() => manager!.UpdateFirmware(readerModel, source, cancellationTokenSource.Token, actionProgressHandler),
                cancellationTokenSource);

            return actionProgressHandler;
        }

        /// <summary>
        /// Takes two streams, the firmware and the assemblies, and both are captured unchanged for
        /// the manager.
        /// </summary>
        public IActionProgressController CreateUpdateSeProcessorAction(string uniqueId, Stream firmwareSource,
            Stream assembliesSource)
        {
            if (!_readersService.WaitForReaderToAppear(uniqueId, 30000,
                out IReaderModel readerModel))
                throw new ReaderUpdateException($"Reader id:{uniqueId} has not been recognized");
            ISEProcessorUpdateManager? manager =
                _seProcessorUpgradeManagers.FirstOrDefault(u => u.IsReaderModelSupported(readerModel));
            if (manager == null)
                throw new ReaderUpdateException("Update isn't supported for this reader");
            ActionProgressController actionProgressHandler = new ActionProgressController();
            CancellationTokenSource cancellationSource = new CancellationTokenSource();
            // ProtocolsState is built now, at creation time, not when the action runs. The `as`
            // cast gives null if the reader model does not derive from BaseReaderModel.
            ProtocolsState protocolsState =
                new ProtocolsState(readerModel as BaseReaderModel);

            // The manager receives the ProtocolsState built above along with both streams, so
            // whatever ProtocolsState captured at creation is what the update works from.
            actionProgressHandler.SetAction(
                () => manager!.UpdateSEProcessor(readerModel, protocolsState, firmwareSource, assembliesSource,
                    cancellationSource.Token, actionProgressHandler), cancellationSource);

            return actionProgressHandler;
        }
    }
}
