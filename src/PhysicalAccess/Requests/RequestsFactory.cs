/*
 * Builds every request of the reader command set from fixed header bytes and passes them to the
 * message builder, which assembles the final APDU. Reader requests share class FF and instruction
 * 9A. They differ in P1 (get, set or action) and in P2 (item or action code). SE-processor
 * requests use class 80 with P1 and P2 zero and differ by instruction. Custom requests bypass the
 * builder.
 */
using System.Collections.Generic;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.SEProcessor;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Utils;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests
{
    /// <summary>
    /// The reader command set: FF 9A P1 P2 [Lc data] for the reader, class 80 for the SE
    /// processor's card.
    /// </summary>
    internal abstract class RequestsFactory : IRequestsFactory
    {
        private const byte ReaderClass = 0xFF;
        private const byte ReaderInstruction = 0x9A;
        private const byte GetItem = 0x01;
        private const byte SetItem = 0x02;
        private const byte Action = 0x03;
        private const byte SeProcessorClass = 0x80;

        private readonly IMessageBuilder _messageBuilder;

        protected RequestsFactory(IMessageBuilder messageBuilder)
        {
            _messageBuilder = messageBuilder;
        }

        /// <summary>
        /// For example, a get-item request for an item whose value is 5 builds FF 9A 01 05 with no
        /// data. The enum is cast to byte, so only its low byte is kept.
        /// </summary>
        public IRequest CreateGetItemRequest(ReaderItem item) => Reader(GetItem, (byte)item);

        public IRequest CreateSetItemRequest(ReaderItem item, byte[] value) => Reader(SetItem, (byte)item, value);

        public IRequest CreateStartUpgradeRequest() => Reader(Action, 0x01);

        public IRequest CreateLoadUpgradeDataRequest(byte[] data) => Reader(Action, 0x02, data);

        public IRequest CreateLoadUpgradeDataMiniRequest(byte[] data) => Reader(Action, 0x03, data);

        public IRequest CreateFinishFirmwareUpgradeRequest() => Reader(Action, 0x04);

        public IRequest CreateFinishConfigurationUpgradeRequest() => Reader(Action, 0x05);

        public IRequest CreateApplySettingsRequest() => Reader(Action, 0x06);

        public IRequest CreateApplySettingsWithoutResetRequest() => Reader(Action, 0x07);

        /// <summary>
        /// Sends the state as a single data byte after the FF 9A 03 08 header.
        /// </summary>
        public IRequest CreateSEProcessorPcScInterfaceSetStateRequest(SEProcessorPcScInterfaceState state) => Reader(Action, 0x08, new[] { (byte)state });

        public IRequest CreateCustomRequest(byte[] command, byte[] expectedResponse) => new CustomRequest(command, expectedResponse);

        public IRequest CreateSEProcessorBackupInternalStoreRequest() => SeProcessor(0xE0);

        public IRequest CreateSEProcessorPersistentInitializationRequest() => SeProcessor(0xE2);

        public IRequest CreateSEProcessorEnableSnmpLoaderRequest() => SeProcessor(0xE4);

        public IRequest CreateSEProcessorDeleteAssembliesRequest() => SeProcessor(0xE6);

        /// <summary>
        /// Upload data follows an 80 E8 00 00 header; the other SE-processor commands carry no
        /// data.
        /// </summary>
        public IRequest CreateSEProcessorUploadAssembliesDataRequest(IEnumerable<byte> data) => SeProcessor(0xE8, data);

        private IRequest Reader(byte p1, byte p2, IEnumerable<byte> data = null) =>
            new Request(_messageBuilder.Build(ReaderClass, ReaderInstruction, p1, p2, data));

        private IRequest SeProcessor(byte instruction, IEnumerable<byte> data = null) =>
            new Request(_messageBuilder.Build(SeProcessorClass, instruction, 0x00, 0x00, data));
    }
}
