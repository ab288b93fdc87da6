using QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// A known vendor's reader of a known platform, but not a model this library knows.
    /// </summary>
    internal class GenericReaderModel : BaseReaderModel
    {
        public GenericReaderModel(IReaderApi readerApi, IReaderCapabilitiesFactory capabilitiesFactory, ReaderPlatform platform, string serialNumber)
            : base(readerApi, capabilitiesFactory, ReaderType.Generic, platform, serialNumber)
        {
        }
    }
}
