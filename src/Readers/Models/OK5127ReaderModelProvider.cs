/*
 * Claims any ReaderPlatform.Apollo reader from either allowed vendor whose name contains "5127",
 * and builds a common Apollo model for it. It tells the Gen2 from the Gen2 Mini by the product
 * name the reader reports. GetModel therefore sends a diagnostic read over the new reader API
 * before the model exists, so the reader must already be reachable through the communication
 * provider.
 */
using System;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Apollo.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Provides reader model for the 5127 reader of the Apollo platform.
    /// </summary>
    internal class OK5127ReaderModelProvider : BaseConcreteModelProvider
    {
        /// <summary>
        /// Matched anywhere in the reader name, ignoring case, so both "Desk 5127 CK" and "X51270"
        /// qualify.
        /// </summary>
        private const string OK5127Name = "5127";
        private const string MiniName = "Mini";

        /// <summary>
        /// Reads the product name over the connection the model service holds: a Mini has its own
        /// upgrade requests.
        /// </summary>
        public override BaseReaderModel GetModel(string readerName, string serialNumber, ICommunicationProvider communicationProvider, IReaderApisFactory readerApiFactory, IReaderCapabilitiesFactory capabilitiesFactory)
        {
            ValidateArguments(readerName, communicationProvider, readerApiFactory, capabilitiesFactory);

            var readerApi = readerApiFactory.CreateApolloReaderApi(readerName, communicationProvider);
            // A throwaway diagnostics object with zero retries and zero delay, used only for this
            // one read.
            var productName = capabilitiesFactory.CreateCommonDiagnosticReaderCapabilities(readerApi, 0, 0).GetProductName();
            // Any product name containing "mini" in any case gives the Mini type: "5127 CK Mini"
            // gives OK5127Gen2Mini, while "5127 CK" gives OK5127Gen2.
            var type = productName.Contains(MiniName, StringComparison.OrdinalIgnoreCase) ? ReaderType.OK5127Gen2Mini : ReaderType.OK5127Gen2;
            return new CommonApolloReaderModel(readerApi, capabilitiesFactory, type, serialNumber);
        }

        public override bool IsApplicable(VendorName vendorName, ReaderPlatform readerPlatform, string readerName, ICommunicationProvider communicationProvider)
        {
            ThrowIf.ArgumentIsNull(readerName, nameof(readerName));

            return readerPlatform == ReaderPlatform.Apollo && (vendorName == VendorName.HID || vendorName == VendorName.TORTENIX)
                && readerName.Contains(OK5127Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
