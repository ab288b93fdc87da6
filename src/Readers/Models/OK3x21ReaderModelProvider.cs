using System;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Aviator;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Provides reader model for OK3x21 reader.
    /// </summary>
    internal class OK3x21ReaderModelProvider : BaseConcreteModelProvider
    {
        /// <summary>
        /// Name pattern that selects this provider; the two exact product numbers below choose the
        /// model.
        /// </summary>
        private const string OK3x21 = "3x21";
        private const string OK3021 = "3021";
        private const string OK3121 = "3121";

        /// <summary>
        /// Constructs reader model for a reader of interest.
        /// </summary>
        /// <param name="readerName">The name of a reader.</param>
        /// <param name="communicationProvider">The pcsc layer provider.</param>
        /// <param name="readerApiFactory">The reader API factory.</param>
        /// <param name="capabilitiesFactory">The capabilities factory.</param>
        /// <returns>The model of reader of interest.</returns>
        public override BaseReaderModel GetModel(string readerName, string serialNumber, ICommunicationProvider communicationProvider, IReaderApisFactory readerApiFactory, IReaderCapabilitiesFactory capabilitiesFactory)
        {
            // Validates the arguments before the reader is queried a second time for its product
            // name.
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);
                      
            IReaderApi readerApi = readerApiFactory.CreateAviatorReaderApi(readerName, communicationProvider);
            ICommonDiagnosticReaderCapabilities diagnosticCapabilities = capabilitiesFactory.CreateCommonDiagnosticReaderCapabilities(readerApi, 0, 0);

            // Returns an empty string rather than throwing when the product name cannot be read,
            // so Contains below is safe.
            string productName = GetProductName(readerApi, diagnosticCapabilities);

            if (productName.Contains(OK3021, StringComparison.OrdinalIgnoreCase))
            {
                return new OK3021ReaderModel(readerApi, capabilitiesFactory, serialNumber);
            }

            // A 3121 product has its own model class.
            if (productName.Contains(OK3121, StringComparison.OrdinalIgnoreCase))
            {
                return new OK3121ReaderModel(readerApi, capabilitiesFactory, serialNumber);
            }

            // Product names that match neither number end up here, including the empty string left
            // when both reads fail.
            return new NotRecognizedQuaroFenReaderModel(readerApi);
        }

        /// <summary>
        /// Detects whether this provider is applicable for reader of interest.
        /// </summary>
        /// <param name="vendorName">The name of a vendor.</param>
        /// <param name="readerPlatform">The platform of reader.</param>
        /// <param name="readerName">The name of a reader.</param>
        /// <param name="communicationProvider">The pcsc layer provider.</param>
        /// <returns>true when this provider is fit for specified reader; false otherwise.</returns>
        public override bool IsApplicable(VendorName vendorName, ReaderPlatform readerPlatform, string readerName, ICommunicationProvider communicationProvider)
        {
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));

            // Like OK5022 and the generic SC provider, this accepts any HID Aviator reader whose
            // name contains its pattern.
            return vendorName == VendorName.HID && readerPlatform == ReaderPlatform.Aviator && readerName.Contains(OK3x21, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries a shared-mode read first and falls back to direct mode only when the first read
        /// yields an empty string.
        /// </summary>
        private string GetProductName(IReaderApi readerApi, ICommonDiagnosticReaderCapabilities diagnosticCapabilities)
        {
            string productName = GetProductNameViaTransmit(readerApi, diagnosticCapabilities);

            if (productName.Length == 0)
            {
                productName = GetProductNameViaControl(readerApi, diagnosticCapabilities);
            }

            return productName;
        }

        /// <summary>
        /// Each read opens and closes its own connection through the reader API. Errors are
        /// swallowed and leave the result empty.
        /// </summary>
        private static string GetProductNameViaTransmit(IReaderApi readerApi, ICommonDiagnosticReaderCapabilities diagnosticCapabilities)
        {
            string productName = string.Empty;

            try
            {
                readerApi.Connect(AccessMode.Shared, ProtocolId.T0 | ProtocolId.T1);
                productName = diagnosticCapabilities.GetProductName();
            }
            catch (Exception)
            {
                // ignore
            }
            finally
            {
                // Disconnects even when the connect itself failed.
                readerApi.Disconnect(CardAction.Leave);
            }

            return productName;
        }

        /// <summary>
        /// Direct mode reaches the reader without needing a card, for when the shared connection
        /// gave nothing.
        /// </summary>
        private static string GetProductNameViaControl(IReaderApi readerApi, ICommonDiagnosticReaderCapabilities diagnosticCapabilities)
        {
            string productName = string.Empty;

            try
            {
                readerApi.Connect(AccessMode.Direct, ProtocolId.Undefined);
                productName = diagnosticCapabilities.GetProductName();
            }
            catch (Exception)
            {
                // ignore
            }
            finally
            {
                readerApi.Disconnect(CardAction.Leave);
            }

            return productName;
        }
    }
}
