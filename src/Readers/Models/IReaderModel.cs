using QuaroFen.Tortenix.Workbench.Core.Cards.Models;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// A reader detected behind a PC/SC name.
    /// </summary>
    internal interface IReaderModel
    {
        string Name { get; }

        string SerialNumber { get; }

        ReaderType Type { get; }

        ReaderPlatform Platform { get; }

        /// <summary>
        /// The card in the reader; null when there is none.
        /// </summary>
        ICardModel SmartCard { get; }

        void Connect(AccessMode accessMode, ProtocolId protocol);
    }
}
