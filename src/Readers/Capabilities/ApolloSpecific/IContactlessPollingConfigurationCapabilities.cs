/*
 * Pairs a getter and a setter for each technology's enable, so a caller can read or switch one
 * technology alone. Every call reaches the device at once.
 */
namespace QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific
{
    /// <summary>
    /// Which contactless technologies the reader polls for.
    /// </summary>
    internal interface IContactlessPollingConfigurationCapabilities
    {
        bool GetIso14443AEnable();
        void SetIso14443AEnable(bool enabled);

        bool GetIso14443BEnable();
        void SetIso14443BEnable(bool enabled);

        bool GetIso15693Enable();
        void SetIso15693Enable(bool enabled);

        bool GetFeliCaEnable();
        void SetFeliCaEnable(bool enabled);

        bool GetiClass14443BEnable();
        void SetiClass14443BEnable(bool enabled);

        bool GetiClass15693Enable();
        void SetiClass15693Enable(bool enabled);

        bool GetProxEnable();
        void SetProxEnable(bool enabled);

        /// <summary>
        /// Config cards sit beside the polling technologies here; the implementation keeps this
        /// enable as one more one-byte item, like the rest.
        /// </summary>
        bool GetConfigCardsEnable();
        void SetConfigCardsEnable(bool enabled);
    }
}
