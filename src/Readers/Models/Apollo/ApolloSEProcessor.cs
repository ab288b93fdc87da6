using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.Apollo.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.Apollo
{
    /// <summary>
    /// The PC/SC slot of an Apollo reader's SE processor; reader commands sent on it reach the
    /// reader.
    /// </summary>
    internal class ApolloSEProcessor : CommonApolloReaderModel
    {
        public ApolloSEProcessor(IReaderApi readerApi, IReaderCapabilitiesFactory capabilitiesFactory, string serialNumber)
            : base(readerApi, capabilitiesFactory, ReaderType.ApolloSEProcessor, serialNumber)
        {
        }
    }
}
