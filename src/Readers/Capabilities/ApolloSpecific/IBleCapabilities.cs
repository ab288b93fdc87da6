/*
 * Gets and sets whether BLE is enabled on the reader.
 */
namespace QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities.ApolloSpecific
{
    internal interface IBleCapabilities
    {
        bool GetBleEnable();
        void SetBleEnable(bool enabled);
    }
}
