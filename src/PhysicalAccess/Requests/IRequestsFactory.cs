/*
 * Declares one creation method per command a reader accepts, from item reads and writes through
 * firmware and configuration upgrades to SE-processor maintenance. Callers send each returned
 * request's raw bytes and then hand the answer back to that request for decoding.
 */
using System.Collections.Generic;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.SEProcessor;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests
{
    /// <summary>
    /// Creates the requests of a reader's command set.
    /// </summary>
    internal interface IRequestsFactory
    {
        IRequest CreateGetItemRequest(ReaderItem item);

        IRequest CreateSetItemRequest(ReaderItem item, byte[] value);

        IRequest CreateStartUpgradeRequest();

        /// <summary>
        /// In RequestsFactory the plain and Mini variants differ only in their action code, 0x02
        /// versus 0x03.
        /// </summary>
        IRequest CreateLoadUpgradeDataRequest(byte[] data);

        IRequest CreateLoadUpgradeDataMiniRequest(byte[] data);

        IRequest CreateFinishFirmwareUpgradeRequest();

        IRequest CreateFinishConfigurationUpgradeRequest();

        IRequest CreateApplySettingsRequest();

        IRequest CreateApplySettingsWithoutResetRequest();

        IRequest CreateCustomRequest(byte[] command, byte[] expectedResponse);

        IRequest CreateSEProcessorPcScInterfaceSetStateRequest(SEProcessorPcScInterfaceState state);

        IRequest CreateSEProcessorBackupInternalStoreRequest();

        IRequest CreateSEProcessorPersistentInitializationRequest();

        IRequest CreateSEProcessorEnableSnmpLoaderRequest();

        IRequest CreateSEProcessorDeleteAssembliesRequest();

        IRequest CreateSEProcessorUploadAssembliesDataRequest(IEnumerable<byte> data);
    }
}
