using QuaroFen.Tortenix.Workbench.Core.Cards.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Cards.Models;
using QuaroFen.Tortenix.Workbench.Core.Cards.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.Cards
{
    /// <summary>
    /// Tells a card by its ATR: a contactless one (3B 8n 80 01 ...) is low frequency when it is a
    /// PC/SC part 3 storage card of standard 40h, and high frequency otherwise; any other card is a
    /// contact card.
    /// </summary>
    internal class CardModelFactory : IParametrizedFactory<byte[], BaseReaderModel, BaseCardModel>
    {
        private const byte LowFrequencyStandard = 0x40;

        private readonly ICardCapabilitiesFactory _cardCapabilitiesFactory;

        public CardModelFactory(ICardCapabilitiesFactory cardCapabilitiesFactory)
        {
            _cardCapabilitiesFactory = cardCapabilitiesFactory;
        }

        public BaseCardModel Create(byte[] atr, BaseReaderModel readerModel)
        {
            var atrModel = new AtrModel(atr);
            if (!atrModel.IsContactless)
            {
                return new ContactCardModel(atrModel, readerModel.ReaderApi);
            }

            return atrModel.StorageCardStandard == LowFrequencyStandard
                ? new LfClCardModel(atrModel, readerModel.ReaderApi, _cardCapabilitiesFactory)
                : new HfClCardModel(atrModel, readerModel.ReaderApi, _cardCapabilitiesFactory);
        }
    }
}
