/*
 * Exercises ModelService, which turns a PC/SC reader name into a reader model and an ATR into a
 * card model. The first and fifth tests detect the StandIn readers through a full WorkbenchCore.
 * The other tests build a ModelService from chosen provider lists through Service, so
 * FakeProvider's counters can show the order in which concrete and generic providers are asked.
 * DirectRefusingProvider wraps the real communication provider and turns every Direct connect into
 * a sharing violation, which drives the service to card-present detection. The last test checks
 * how Request and CustomRequest split and judge raw responses.
 */
using System;
using System.Collections.Generic;
using QuaroFen.Tortenix.Workbench.Core.Cards;
using QuaroFen.Tortenix.Workbench.Core.Cards.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Cards.Models;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Utils;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Apollo.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Aviator;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ModelService;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using Xunit;

namespace QuaroFen.Tortenix.Workbench.Core.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// The high-frequency ATR is the one StandIn gives the WithCard reader, so the card that
        /// reader holds is expected to map to HfClCardModel.
        /// </summary>
        private const string HfAtr = StandIn.CardAtr;
        private const string LfAtr = "3B8F8001804F0CA0000003064000000000000028";
        /// <summary>
        /// The embedded space must be stripped with Replace before Convert.FromHexString, which
        /// rejects non-hex characters, as both uses below do.
        /// </summary>
        private const string SeProcessorAtr = "3B959680B1FE551FC74772616365 13";

        [Fact]
        public void ReadersAndCardsAreDetected()
        {
            using var core = new WorkbenchCore();
            // Local helper so that every card-absent lookup in this test uses the core's own
            // communication provider.
            BaseReaderModel Absent(string name) => core.ModelService.CreateReaderModelWhenCardAbsent(name, core.CommunicationProvider);

            var apollo = Assert.IsType<CommonApolloReaderModel>(Absent(StandIn.Apollo5127));
            // One tuple comparison checks type, platform and serial together; the serial comes
            // from the SN5127 field of the StandIn readers file.
            Assert.Equal((ReaderType.OK5127Gen2Mini, ReaderPlatform.Apollo, "SN5127"), (apollo.Type, apollo.Platform, apollo.SerialNumber));
            // An Apollo reader that no concrete provider claims still gets a GenericReaderModel
            // that keeps its platform and serial.
            var genericApollo = Assert.IsType<GenericReaderModel>(Absent(StandIn.ApolloGeneric));
            Assert.Equal((ReaderPlatform.Apollo, "SNAPOLLO"), (genericApollo.Platform, genericApollo.SerialNumber));
            Assert.Equal("SN5022", Assert.IsType<OK5022ReaderModel>(Absent(StandIn.Aviator5022)).SerialNumber);
            // The two 3x21 readers share a name stem but are expected to give different models, so
            // the choice cannot rest on the name alone.
            Assert.IsType<OK3021ReaderModel>(Absent(StandIn.Aviator3x21));
            Assert.Equal(ReaderType.OK3121, Assert.IsType<OK3121ReaderModel>(Absent(StandIn.Aviator3121)).Type);
            Assert.IsType<D323SmartcardReaderModel>(Absent(StandIn.FujitsuD323));
            Assert.IsType<GenericSCReaderModel>(Absent(StandIn.GenericSc));
            // A vendor that no provider handles gives NotSupportedReaderModel rather than null.
            Assert.IsType<NotSupportedReaderModel>(Absent(StandIn.UnknownVendor));

            // The card-present entry point is used because this reader holds a card, and it still
            // yields a GenericReaderModel carrying the Aviator platform.
            var withCard = Assert.IsType<GenericReaderModel>(core.ModelService.CreateReaderModelWhenCardPresent(StandIn.WithCard, core.CommunicationProvider));
            Assert.Equal((ReaderPlatform.Aviator, "SNAVIATOR"), (withCard.Platform, withCard.SerialNumber));

            // CreateCardModel takes the raw ATR bytes and a reader model; the same reader serves
            // all three cards.
            Assert.IsType<HfClCardModel>(core.ModelService.CreateCardModel(Convert.FromHexString(HfAtr), withCard));
            Assert.IsType<LfClCardModel>(core.ModelService.CreateCardModel(Convert.FromHexString(LfAtr), withCard));
            var contact = Assert.IsType<ContactCardModel>(core.ModelService.CreateCardModel(Convert.FromHexString(SeProcessorAtr.Replace(" ", "")), withCard));
            // The contact model keeps the ATR bytes exactly as they were passed in.
            Assert.Equal(Convert.FromHexString(SeProcessorAtr.Replace(" ", "")), contact.Atr);
        }

        [Fact]
        public void CardModelIsChosenByAtr()
        {
            // Only CreateCardModel is called in this test, so empty provider lists are enough.
            var service = Service(Array.Empty<IConcreteModelProvider>(), Array.Empty<IGenericModelProvider>(), StandIn.Provider());
            // Any reader model will do as the reader argument, so one is built straight from a
            // reader API without going through detection.
            var reader = new NotSupportedReaderModel(new ReaderApisFactory(new MessageBuilder(), new DiagnosticLogger()).CreateAviatorReaderApi("reader", StandIn.Provider()));

            // A contactless ATR that is no storage card, say an ISO 14443-4 card, is high frequency.
            Assert.IsType<HfClCardModel>(service.CreateCardModel(Convert.FromHexString("3B8880010000000000000000"), reader));
            // A storage card of another standard byte (11h, FeliCa) too.
            Assert.IsType<HfClCardModel>(service.CreateCardModel(Convert.FromHexString("3B8F8001804F0CA0000003061100000000000000"), reader));
            // A T=0 contact card.
            Assert.IsType<ContactCardModel>(service.CreateCardModel(Convert.FromHexString("3B6500002063CB6600"), reader));
            // An ATR cut short inside its interface bytes or historical bytes gives no card model.
            Assert.Null(service.CreateCardModel(Convert.FromHexString("3B8F80"), reader));
            Assert.Null(service.CreateCardModel(Convert.FromHexString("3B8F8001804F"), reader));
        }

        [Fact]
        public void ProvidersAreTriedInOrder()
        {
            // The same communication provider is handed both to the service and to the detection
            // call.
            var communication = StandIn.Provider();
            // Each fake counts its IsApplicable calls: failing throws, declining answers false,
            // and concrete and generic accept.
            var failing = new FakeProvider(() => throw new InvalidOperationException("broken provider"));
            var declining = new FakeProvider(() => false);
            var concrete = new FakeProvider(() => true);
            var generic = new FakeProvider(() => true);

            var model = Service(new IConcreteModelProvider[] { failing, declining, concrete }, new IGenericModelProvider[] { generic }, communication)
                .CreateReaderModelWhenCardAbsent(StandIn.ApolloGeneric, communication);

            // The exception from the failing provider is swallowed and the next provider is tried.
            // Each concrete provider is asked once and the generic one never is, giving (1, 1, 1,
            // 0), because a concrete provider accepted.
            Assert.Same(concrete.Model, model);
            Assert.Equal((1, 1, 1, 0), (failing.Asked, declining.Asked, concrete.Asked, generic.Asked));
            // The vendor and platform read from the ApolloGeneric reader reach IsApplicable, and
            // its serial reaches GetModel.
            Assert.Equal((VendorName.HID, ReaderPlatform.Apollo, "SNAPOLLO"), (concrete.Vendor, concrete.Platform, concrete.SerialNumber));

            // Here the only concrete provider declines and the first generic provider throws, so
            // the second generic provider supplies the model. The counters keep adding up on the
            // same fake instances, but they are not checked again.
            model = Service(new IConcreteModelProvider[] { declining }, new IGenericModelProvider[] { failing, generic }, communication)
                .CreateReaderModelWhenCardAbsent(StandIn.ApolloGeneric, communication);
            Assert.Same(generic.Model, model);

            // When every provider declines or throws, the result is NotSupportedReaderModel, never
            // null.
            Assert.IsType<NotSupportedReaderModel>(Service(new IConcreteModelProvider[] { declining }, new IGenericModelProvider[] { failing }, communication)
                .CreateReaderModelWhenCardAbsent(StandIn.ApolloGeneric, communication));
        }

        [Fact]
        public void SharingViolationLeadsToCardPresentDetection()
        {
            // Wraps the real provider so that Direct connects fail and every requested mode is
            // recorded.
            var communication = new DirectRefusingProvider(StandIn.Provider());
            var model = Service(new IConcreteModelProvider[] { new OK5022ReaderModelProvider() }, new IGenericModelProvider[] { new GenericAviatorReaderModelProvider() }, communication)
                .CreateReaderModelWhenCardAbsent(StandIn.WithCard, communication);

            // Although the card-absent entry point was called, the Direct refusal leads to
            // card-present detection, and the generic Aviator provider builds the model with
            // serial SNAVIATOR.
            Assert.Equal((ReaderPlatform.Aviator, "SNAVIATOR"), (Assert.IsType<GenericReaderModel>(model).Platform, model.SerialNumber));
            // Modes shows that a Shared connection was tried after the refused Direct one.
            Assert.Contains(AccessMode.Shared, communication.Modes);
        }

        [Fact]
        public void FailedDetectionFallsBackByName()
        {
            using var core = new WorkbenchCore();

            // No PC/SC reader has these names, so detection fails and the service falls back on
            // the name: the first two names give NotRecognizedQuaroFenReaderModel from either
            // entry point, and the third gives NotSupportedReaderModel.
            Assert.IsType<NotRecognizedQuaroFenReaderModel>(core.ModelService.CreateReaderModelWhenCardAbsent("HID Unplugged Reader 0", core.CommunicationProvider));
            Assert.IsType<NotRecognizedQuaroFenReaderModel>(core.ModelService.CreateReaderModelWhenCardPresent("Tortenix Unplugged Reader 0", core.CommunicationProvider));
            Assert.IsType<NotSupportedReaderModel>(core.ModelService.CreateReaderModelWhenCardAbsent("ACME Unplugged Reader 0", core.CommunicationProvider));
        }

        [Fact]
        public void ResponsesAreDecodedAndCheckedAgainstExpectations()
        {
            var request = new Request(new byte[] { 0xFF, 0x9A, 0x01, 0x02 });
            // The last two bytes are the status word and the rest is the payload: 53 4E 90 00
            // gives the payload 53 4E and status 0x9000, which is not an error.
            request.SetRawResponse(new byte[] { 0x53, 0x4E, 0x90, 0x00 });
            var response = request.CheckAndDecodeResponse();
            Assert.Equal(new byte[] { 0x53, 0x4E }, response.PayloadBytes);
            Assert.Equal(((ushort)0x9000, false), (response.StatusWord, response.IsError));

            // A reply made only of the status 6A 88 counts as an error.
            request.SetRawResponse(new byte[] { 0x6A, 0x88 });
            Assert.True(request.CheckAndDecodeResponse().IsError);
            // A single byte cannot hold a status word, so decoding throws instead of returning a
            // response.
            request.SetRawResponse(new byte[] { 0x90 });
            Assert.Throws<InvalidOperationException>(() => request.CheckAndDecodeResponse());

            // CustomRequest also carries the expected reply. An exact match is not an error, while
            // 01 90 00 differs from the expected 90 00 and counts as an error even though its
            // status is 9000.
            var custom = new CustomRequest(new byte[] { 0xFF, 0x9A, 0x02, 0x10, 0x01, 0x01 }, new byte[] { 0x90, 0x00 });
            custom.SetRawResponse(new byte[] { 0x90, 0x00 });
            Assert.False(custom.CheckAndDecodeResponse().IsError);
            custom.SetRawResponse(new byte[] { 0x01, 0x90, 0x00 });
            Assert.True(custom.CheckAndDecodeResponse().IsError);

            // Matching an expected reply does not clear an error status: 6A 88 is still reported
            // as an error.
            var expectingFailure = new CustomRequest(new byte[] { 0xFF, 0x9A, 0x02, 0x01 }, new byte[] { 0x6A, 0x88 });
            expectingFailure.SetRawResponse(new byte[] { 0x6A, 0x88 });
            Assert.True(expectingFailure.CheckAndDecodeResponse().IsError);
        }

        /// <summary>
        /// Builds a ModelService from real factories and the given provider lists, with one
        /// DiagnosticLogger shared by the service and its ReaderApisFactory.
        /// </summary>
        private static ModelService Service(IEnumerable<IConcreteModelProvider> concrete, IEnumerable<IGenericModelProvider> generic, ICommunicationProvider communication)
        {
            var logger = new DiagnosticLogger();
            return new ModelService(new ReaderCapabilitiesFactory(), new ReaderApisFactory(new MessageBuilder(), logger), logger, concrete, generic, new CardModelFactory(new CardCapabilitiesFactory()));
        }

        private sealed class FakeProvider : IConcreteModelProvider, IGenericModelProvider
        {
            /// <summary>
            /// Decides applicability, and may throw to act as a broken provider.
            /// </summary>
            private readonly Func<bool> _isApplicable;

            public FakeProvider(Func<bool> isApplicable) => _isApplicable = isApplicable;

            public int Asked { get; private set; }

            public VendorName Vendor { get; private set; }

            public ReaderPlatform Platform { get; private set; }

            public string SerialNumber { get; private set; }

            public BaseReaderModel Model { get; private set; }

            public bool IsApplicable(VendorName vendorName, ReaderPlatform readerPlatform, string readerName, ICommunicationProvider communicationProvider)
            {
                // The call is counted before the callback runs, so a throwing call is counted too.
                Asked++;
                (Vendor, Platform) = (vendorName, readerPlatform);
                return _isApplicable();
            }

            public BaseReaderModel GetModel(string readerName, string serialNumber, ICommunicationProvider communicationProvider, IReaderApisFactory readerApiFactory, IReaderCapabilitiesFactory capabilitiesFactory)
            {
                SerialNumber = serialNumber;
                // GetModel uses the Platform recorded by IsApplicable, so it depends on
                // IsApplicable having been called first on the same instance. The model is stored
                // so that Assert.Same can check that the service returned this very instance.
                return Model = new GenericReaderModel(readerApiFactory.CreateAviatorReaderApi(readerName, communicationProvider), capabilitiesFactory, Platform, serialNumber);
            }
        }

        /// <summary>
        /// A provider whose Direct connections fail with a sharing violation, as when a card is
        /// held by another application.
        /// </summary>
        private sealed class DirectRefusingProvider : ICommunicationProvider
        {
            private readonly ICommunicationProvider _inner;

            public DirectRefusingProvider(ICommunicationProvider inner) => _inner = inner;

            public List<AccessMode> Modes { get; } = new List<AccessMode>();

            public void Connect(string pcscReaderName, AccessMode mode, ProtocolId protocol)
            {
                // The mode is recorded before the refusal, so Direct attempts also appear in
                // Modes.
                Modes.Add(mode);
                if (mode == AccessMode.Direct)
                {
                    throw new PcScException(PcScError.ScardESharingViolation);
                }

                // All modes other than Direct pass through to the wrapped provider unchanged.
                _inner.Connect(pcscReaderName, mode, protocol);
            }

            /// <summary>
            /// The remaining members delegate to the wrapped provider without change.
            /// </summary>
            public void Disconnect(string pcscReaderName, CardAction actionOnDispose) => _inner.Disconnect(pcscReaderName, actionOnDispose);

            public void Reconnect(string pcscReaderName, AccessMode mode, ProtocolId protocol, CardAction actionOnDispose) => _inner.Reconnect(pcscReaderName, mode, protocol, actionOnDispose);

            public void SendRequest(string pcscReaderName, IRequest request) => _inner.SendRequest(pcscReaderName, request);

            public byte[] Transmit(string pcscReaderName, byte[] rawBytes) => _inner.Transmit(pcscReaderName, rawBytes);

            public byte[] Control(string pcscReaderName, uint controlCode, byte[] rawBytes) => _inner.Control(pcscReaderName, controlCode, rawBytes);

            public byte[] GetAttrib(string pcscReaderName, SmartCardAttributeId attrId) => _inner.GetAttrib(pcscReaderName, attrId);

            public void SetAttrib(string pcscReaderName, SmartCardAttributeId attrId, byte[] attrVal) => _inner.SetAttrib(pcscReaderName, attrId, attrVal);

            public void RenewContext() => _inner.RenewContext();
        }
    }
}
