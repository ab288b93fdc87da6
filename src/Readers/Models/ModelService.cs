/*
 * Builds a reader model for a PC/SC reader by connecting to it, reading its vendor name, product
 * platform and serial number, and offering those facts to the injected providers in enumeration
 * order. The specific providers are tried before the generic ones. The first provider whose
 * IsApplicable returns true builds the model, and a provider that throws is logged and skipped.
 * When nothing matches, a NotSupportedReaderModel is returned; when the connection fails, a
 * NotRecognizedQuaroFenReaderModel is returned if that provider's name test accepts the reader,
 * else a NotSupportedReaderModel. Each public reader method connects before probing and
 * disconnects with CardAction.Leave in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaroFen.Tortenix.Workbench.Core.Cards.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.ModelService;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Aviator;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;
using NLog;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Provides capability to construct reader models.
    /// </summary>
    internal class ModelService : IModelService
    {
        private readonly IReaderCapabilitiesFactory _capabilitiesFactory;
        private readonly IReaderApisFactory _readerApisFactory;
        /// <summary>
        /// Receives the IConcreteModelProvider sequence from the constructor, stored through
        /// IEnumerable covariance. The order in which it enumerates decides which provider wins
        /// when several would accept the same reader.
        /// </summary>
        private readonly IEnumerable<IModelProvider> _modelProviders;
        /// <summary>
        /// Consulted only after every specific provider has declined or thrown.
        /// </summary>
        private readonly IEnumerable<IGenericModelProvider> _genericModelProviders;
        /// <summary>
        /// Turns a card's ATR plus the reader model that reads it into a card model.
        /// </summary>
        private readonly IParametrizedFactory<byte[], BaseReaderModel, BaseCardModel> _cardModelFactory;
        private readonly ILogger _logger;

        /// <summary>
        /// Creates new instance of <see cref="ModelService"/>.
        /// </summary>
        /// <param name="capabilitiesFactory">The capabilities factory.</param>
        /// <param name="readerApisFactory">The reader API factory.</param>
        /// <param name="diagnosticLogger">The diagnostic logger.</param>
        /// <param name="modelProviders">The specific reader model providers.</param>
        /// <param name="genericModelProviders">The generic reader model providers.</param>
        /// <param name="cardModelFactory">The card model factory.</param>
        public ModelService(IReaderCapabilitiesFactory capabilitiesFactory, IReaderApisFactory readerApisFactory, IDiagnosticLogger diagnosticLogger,
                            IEnumerable<IConcreteModelProvider> modelProviders, IEnumerable<IGenericModelProvider> genericModelProviders, IParametrizedFactory<byte[], BaseReaderModel, BaseCardModel> cardModelFactory)
        {
            ThrowIf.ArgumentIsNull(capabilitiesFactory, nameof(capabilitiesFactory));
            ThrowIf.ArgumentIsNull(readerApisFactory, nameof(readerApisFactory));
            ThrowIf.ArgumentIsNull(diagnosticLogger, nameof(diagnosticLogger));
            ThrowIf.ArgumentIsNull(modelProviders, nameof(modelProviders));
            ThrowIf.ArgumentIsNull(genericModelProviders, nameof(genericModelProviders));
            ThrowIf.ArgumentIsNull(cardModelFactory, nameof(cardModelFactory));

            _capabilitiesFactory = capabilitiesFactory;
            _readerApisFactory = readerApisFactory;
            _modelProviders = modelProviders;
            _genericModelProviders = genericModelProviders;
            _cardModelFactory = cardModelFactory;
            // Only a logger tagged with this class is kept; the diagnostic logger itself is not
            // stored.
            _logger = diagnosticLogger.GetLogger<ModelService>();
        }

        /// <summary>
        /// Constructs card model for a card of interest.
        /// </summary>
        /// <param name="atr">The answer to reset of a card.</param>
        /// <param name="readerModel">The model of reader which can reads card of interest.</param>
        /// <returns>The model of card of interest.</returns>
        public BaseCardModel CreateCardModel(byte[] atr, BaseReaderModel readerModel)
        {
            // Any exception from the card factory is logged and swallowed, so callers must be
            // ready for a null result.
            try
            {
                return _cardModelFactory.Create(atr, readerModel);
            }
            catch (Exception e)
            {
                _logger.Error($"ModelService: Error occured while trying to construct card model for {atr}, message: {e.Message}");
            }
            return null;
        }

        /// <summary>
        /// Constructs reader model if there is no card inside a reader.
        /// </summary>
        /// <param name="readerName">The name of reader.</param>
        /// <param name="communicationProvider">The pscs layer provider.</param>
        /// <returns>The reader model.</returns>
        public BaseReaderModel CreateReaderModelWhenCardAbsent(string readerName, ICommunicationProvider communicationProvider)
        {
            try
            {
                // Direct access with no protocol lets the reader be queried without negotiating
                // with a card; a sharing violation here is treated as a sign that a card is
                // present.
                communicationProvider.Connect(readerName, AccessMode.Direct, ProtocolId.Undefined);
                return ProvideReaderModel(readerName, communicationProvider);
            }
            catch (PcScException e) when (e.PcScError == PcScError.ScardESharingViolation)
            {
                _logger.Error("ModelService: Seems that card is present for reader " + readerName + ", message: " + e.Message);
                // Retries through the shared-mode path, which connects and disconnects on its own;
                // this method's finally then issues a second Disconnect after that call returns.
                return CreateReaderModelWhenCardPresent(readerName, communicationProvider);
            }
            catch (Exception e)
            {
                _logger.Error("ModelService: Error occured while trying to construct reader model for " + readerName + ", message: " + e.Message);

                // A fresh provider is asked with Unknown vendor and platform, so its platform test
                // passes and only its check of the reader name decides between the two fallback
                // models.
                if (new NotRecognizedQuaroFenReaderModelProvider().IsApplicable(VendorName.Unknown, ReaderPlatform.Unknown, readerName, communicationProvider))
                {
                    return new NotRecognizedQuaroFenReaderModel(_readerApisFactory.CreateAviatorReaderApi(readerName, communicationProvider));
                }

                return new NotSupportedReaderModel(_readerApisFactory.CreateAviatorReaderApi(readerName, communicationProvider));
            }
            finally
            {
                // Runs on success and on every catch path, after any fallback model has been
                // built, so the connection is never left open by this method.
                communicationProvider.Disconnect(readerName, CardAction.Leave);
            }
        }

        /// <summary>
        /// Expects the caller to have already connected; all probing below goes through that open
        /// connection.
        /// </summary>
        private BaseReaderModel ProvideReaderModel(string readerName, ICommunicationProvider communicationProvider)
        {
            (ReaderPlatform readerPlatform, VendorName vendorName) = GetReaderInfo(readerName, communicationProvider);

            // Must follow GetReaderInfo because the platform picks which reader API reads the
            // serial number; the same serial is handed to whichever provider matches.
            string serialNumber = GetSerialNumber(readerName, readerPlatform, communicationProvider);

            // First match wins, so if a specific provider and a generic one would both accept a
            // reader, the specific one builds the model because this loop runs first.
            foreach (var modelProvider in _modelProviders)
            {
                _logger.Info($"ModelService: checking if reader fits to {modelProvider.GetType()} provider");

                try
                {
                    // An exception from either IsApplicable or GetModel lands in the catch below,
                    // is logged, and the search moves on to the next provider instead of aborting.
                    if (modelProvider.IsApplicable(vendorName, readerPlatform, readerName, communicationProvider))
                    {
                        _logger.Info($"ModelService: reader is applicable to {modelProvider.GetType()} provider");
                        return modelProvider.GetModel(readerName, serialNumber, communicationProvider, _readerApisFactory, _capabilitiesFactory);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"ModelService: Error occured while trying to obtain model from {modelProvider.GetType()} provider, " + "message: " + e.Message);
                }
            }

            // Reached only when no specific provider accepted the reader or every accepting one
            // threw.
            foreach (var modelProvider in _genericModelProviders)
            {
                _logger.Info($"ModelService: checking if reader fits to {modelProvider.GetType()} provider");

                try
                {
                    if (modelProvider.IsApplicable(vendorName, readerPlatform, readerName, communicationProvider))
                    {
                        _logger.Info($"ModelService: reader is applicable to {modelProvider.GetType()} provider");
                        return modelProvider.GetModel(readerName, serialNumber, communicationProvider, _readerApisFactory, _capabilitiesFactory);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"ModelService: Error occured while trying to obtain model from {modelProvider.GetType()} provider, " + "message: " + e.Message);
                }
            }

            // No provider accepted the reader; the fallback still carries a reader API for that
            // name.
            return new NotSupportedReaderModel(_readerApisFactory.CreateAviatorReaderApi(readerName, communicationProvider));
        }

        /// <summary>
        /// Constructs reader model if there is card inside a reader.
        /// </summary>
        /// <param name="readerName">The name of reader.</param>
        /// <param name="communicationProvider">The pscs layer provider.</param>
        /// <returns>The reader model.</returns>
        public BaseReaderModel CreateReaderModelWhenCardPresent(string readerName, ICommunicationProvider communicationProvider)
        {
            try
            {
                // Shared mode with T0 or T1 offered requires a card to negotiate a protocol, which
                // is why this path is used when a card is present.
                communicationProvider.Connect(readerName, AccessMode.Shared, ProtocolId.T0 | ProtocolId.T1);
                return ProvideReaderModel(readerName, communicationProvider);
            }
            catch (Exception e)
            {
                _logger.Error("ModelService: Error occured while trying to construct reader model with card for " + readerName + ", message: " + e.Message);

                // Same fallback choice as the card-absent path: only the reader name decides
                // between the two models.
                if (new NotRecognizedQuaroFenReaderModelProvider().IsApplicable(VendorName.Unknown, ReaderPlatform.Unknown, readerName, communicationProvider))
                {
                    return new NotRecognizedQuaroFenReaderModel(_readerApisFactory.CreateAviatorReaderApi(readerName, communicationProvider));
                }

                return new NotSupportedReaderModel(_readerApisFactory.CreateAviatorReaderApi(readerName, communicationProvider));
            }
            finally
            {
                communicationProvider.Disconnect(readerName, CardAction.Leave);
            }
        }

        /// <summary>
        /// Vendor and platform are read independently; failure of one does not affect the other,
        /// since each helper returns Unknown on error.
        /// </summary>
        private (ReaderPlatform ReaderPlatform, VendorName VendorName) GetReaderInfo(string readerName, ICommunicationProvider communicationProvider)
        {
            // The vendor comes from the PC/SC vendor-name attribute, while the platform comes from
            // a diagnostic query through the reader API.
            var vendorName = GetVendorName(readerName, communicationProvider);
            var readerPlatform = GetReaderPlatform(readerName, communicationProvider);
            _logger.Info($"ModelService: Reader={readerName} is part of {readerPlatform} platform and its vendor is {vendorName}.");

            return (readerPlatform, vendorName);
        }

        private ReaderPlatform GetReaderPlatform(string readerName, ICommunicationProvider communicationProvider)
        {
            try
            {
                var readerApi = _readerApisFactory.CreateAviatorReaderApi(readerName, communicationProvider);
                // The product-platform string reported by the reader is reduced to an enum value
                // by RetrieveReaderPlatform.
                return RetrieveReaderPlatform(_capabilitiesFactory.CreateCommonDiagnosticReaderCapabilities(readerApi, 0, 0).GetProductPlatform());
            }
            catch (Exception e)
            {
                _logger.Error("ModelService: Error occured while performing GetReaderPlatform with exception = " + e.Message + ".");
            }

            // Any failure yields Unknown, which is exactly the platform some providers require,
            // such as the not-recognized and Xchip ones.
            return ReaderPlatform.Unknown;
        }

        /// <summary>
        /// Matching is a case-insensitive substring test and Aviator is checked first: "HID Aviator
        /// v2" gives Aviator, a string containing both words also gives Aviator, and null or
        /// unmatched text gives Unknown.
        /// </summary>
        private static ReaderPlatform RetrieveReaderPlatform(string input)
        {
            if (input != null)
            {
                if (input.Contains("AVIATOR", StringComparison.OrdinalIgnoreCase))
                {
                    return ReaderPlatform.Aviator;
                }

                if (input.Contains("APOLLO", StringComparison.OrdinalIgnoreCase))
                {
                    return ReaderPlatform.Apollo;
                }
            }

            return ReaderPlatform.Unknown;
        }

        private VendorName GetVendorName(string readerName, ICommunicationProvider communicationProvider)
        {
            try
            {
                // The attribute bytes are decoded as ASCII text by RetrieveVendorName.
                return RetrieveVendorName(communicationProvider.GetAttrib(readerName, SmartCardAttributeId.VendorName));
            }
            catch (Exception e)
            {
                _logger.Error("ModelService: Error occured while performing GetVendorName with exception = " + e.Message);
            }

            // A reader that cannot report the attribute ends up Unknown, which fails every vendor
            // test in the providers that check vendor.
            return VendorName.Unknown;
        }

        private static VendorName RetrieveVendorName(byte[] input)
        {
            // Null input becomes an empty string, which matches none of the vendor names below and
            // so yields Unknown.
            string data = input != null ? System.Text.Encoding.ASCII.GetString(input).ToUpper() : string.Empty;

            if (data != null)
            {
                // Checks run in a fixed order against the enum member names, so text containing
                // both "HID" and "FUJITSU" resolves to HID; any occurrence of the letters counts,
                // not just a whole word.
                if (data.Contains(VendorName.HID.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return VendorName.HID;
                }

                if (data.Contains(VendorName.TORTENIX.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return VendorName.TORTENIX;
                }

                if (data.Contains(VendorName.Cherry.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return VendorName.Cherry;
                }

                if (data.Contains(VendorName.Fujitsu.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return VendorName.Fujitsu;
                }
            }

            return VendorName.Unknown;
        }

        /// <summary>
        /// Apollo readers use the Apollo reader API; every other platform, Unknown included, uses
        /// the Aviator API.
        /// </summary>
        private string GetSerialNumber(string readerName, ReaderPlatform readerPlatform, ICommunicationProvider communicationProvider)
        {
            try
            {
                var readerApi = readerPlatform == ReaderPlatform.Apollo 
                    ? _readerApisFactory.CreateApolloReaderApi(readerName, communicationProvider) 
                    : _readerApisFactory.CreateAviatorReaderApi(readerName, communicationProvider);
                // The serial number is read through the same diagnostic capabilities type used for
                // the platform query.
                return _capabilitiesFactory.CreateCommonDiagnosticReaderCapabilities(readerApi, 0, 0).GetSerialNumber();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unable to obtain serial number of " + readerName);
            }

            // On failure the providers receive an empty string rather than null, and model
            // construction still proceeds.
            return string.Empty;
        }
    }
}
