using QuaroFen.Tortenix.Workbench.Core.Cards.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.ModelService
{
    /// <summary>
    /// Tells which reader sits behind a PC/SC name, and which card an ATR belongs to.
    /// </summary>
    internal interface IModelService
    {
        BaseCardModel CreateCardModel(byte[] atr, BaseReaderModel readerModel);

        BaseReaderModel CreateReaderModelWhenCardAbsent(string readerName, ICommunicationProvider communicationProvider);

        BaseReaderModel CreateReaderModelWhenCardPresent(string readerName, ICommunicationProvider communicationProvider);
    }
}
