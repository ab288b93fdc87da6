/*
 * Exposes each polling technology and the BLE radio as a get and set pair over one reader item
 * each. Every getter reads its item through GetFlag, which is true when the first payload byte is
 * nonzero. Every setter writes a single byte, 1 or 0, through SetFlag. Nothing is cached: each
 * call sends its own request through the reader API, so it needs a connection the caller has
 * already opened.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific
{
    /// <summary>
    /// The polling and BLE enables of an Apollo reader, one byte item each (00 off, 01 on).
    /// </summary>
    internal class ApolloConfigurationCapabilities : ReaderItemCapabilities, IContactlessPollingConfigurationCapabilities, IBleCapabilities
    {
        /// <summary>
        /// Holds no state beyond the reader API, so the separate instances the factory makes for
        /// the polling and BLE interfaces read and write the same device items.
        /// </summary>
        public ApolloConfigurationCapabilities(IReaderApi readerApi) : base(readerApi)
        {
        }

        /// <summary>
        /// Each pair addresses its own item, so changing one technology never touches another's
        /// setting.
        /// </summary>
        public bool GetIso14443AEnable() => GetFlag(ReaderItem.Iso14443AEnable);
        public void SetIso14443AEnable(bool enabled) => SetFlag(ReaderItem.Iso14443AEnable, enabled);

        public bool GetIso14443BEnable() => GetFlag(ReaderItem.Iso14443BEnable);
        public void SetIso14443BEnable(bool enabled) => SetFlag(ReaderItem.Iso14443BEnable, enabled);

        public bool GetIso15693Enable() => GetFlag(ReaderItem.Iso15693Enable);
        public void SetIso15693Enable(bool enabled) => SetFlag(ReaderItem.Iso15693Enable, enabled);

        public bool GetFeliCaEnable() => GetFlag(ReaderItem.FeliCaEnable);
        public void SetFeliCaEnable(bool enabled) => SetFlag(ReaderItem.FeliCaEnable, enabled);

        public bool GetiClass14443BEnable() => GetFlag(ReaderItem.IClass14443BEnable);
        public void SetiClass14443BEnable(bool enabled) => SetFlag(ReaderItem.IClass14443BEnable, enabled);

        public bool GetiClass15693Enable() => GetFlag(ReaderItem.IClass15693Enable);
        public void SetiClass15693Enable(bool enabled) => SetFlag(ReaderItem.IClass15693Enable, enabled);

        public bool GetProxEnable() => GetFlag(ReaderItem.ProxEnable);
        public void SetProxEnable(bool enabled) => SetFlag(ReaderItem.ProxEnable, enabled);

        public bool GetConfigCardsEnable() => GetFlag(ReaderItem.ConfigCardsEnable);
        public void SetConfigCardsEnable(bool enabled) => SetFlag(ReaderItem.ConfigCardsEnable, enabled);

        public bool GetBleEnable() => GetFlag(ReaderItem.BleEnable);
        public void SetBleEnable(bool enabled) => SetFlag(ReaderItem.BleEnable, enabled);
    }
}
