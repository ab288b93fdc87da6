/*
 * Reads the reader's polling and BLE enables once, in the constructor, and keeps them as fixed
 * values; later changes on the reader do not show here. Building one does device I/O and leaves
 * the reader disconnected.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update
{
    /// <summary>
    /// The reader's contactless polling and BLE enables as they are when it is created, read over
    /// a connection of its own.
    /// </summary>
    internal class ProtocolsState
    {
        public ProtocolsState(BaseReaderModel readerModel)
        {
            ThrowIf.ArgumentIsNull(readerModel, nameof(readerModel));
            // With a card present, the reader is opened shared with T0 or T1. Without one, direct
            // mode with no protocol reaches the reader itself.
            if (readerModel.SmartCard != null)
            {
                readerModel.Connect(AccessMode.Shared, ProtocolId.T0 | ProtocolId.T1);
            }
            else
            {
                readerModel.Connect(AccessMode.Direct, ProtocolId.Undefined);
            }

            // A failing Connect throws before this try, so Disconnect runs only for a connection
            // that was actually made.
            try
            {
                var polling = readerModel.GetCapabilities<IContactlessPollingConfigurationCapabilities>();
                Iso14443AEnable = polling.GetIso14443AEnable();
                Iso14443BEnable = polling.GetIso14443BEnable();
                Iso15693Enable = polling.GetIso15693Enable();
                FeliCaEnable = polling.GetFeliCaEnable();
                IClass14443BEnable = polling.GetiClass14443BEnable();
                IClass15693Enable = polling.GetiClass15693Enable();
                ProxEnable = polling.GetProxEnable();
                ConfigCardsEnable = polling.GetConfigCardsEnable();
                BleEnable = readerModel.GetCapabilities<IBleCapabilities>().GetBleEnable();
            }
            finally
            {
                // The finally releases the connection even when a read throws. CardAction.Leave
                // leaves any card as it is.
                readerModel.Disconnect(CardAction.Leave);
            }
        }

        public bool Iso14443AEnable { get; }

        public bool Iso14443BEnable { get; }

        public bool Iso15693Enable { get; }

        public bool FeliCaEnable { get; }

        public bool IClass14443BEnable { get; }

        public bool IClass15693Enable { get; }

        public bool ProxEnable { get; }

        public bool ConfigCardsEnable { get; }

        public bool BleEnable { get; }
    }
}
