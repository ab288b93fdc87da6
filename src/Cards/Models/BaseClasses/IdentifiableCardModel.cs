/*
 * Adds a card capabilities factory to BaseCardModel, which receives the ATR model and reader API.
 * The factory is set only in the constructor and is exposed read-only to the models built on this
 * class.
 */
using QuaroFen.Tortenix.Workbench.Core.Cards.Capabilities;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Cards.Models.BaseClasses
{
    /// <summary>
    /// A contactless credential card, whose applets its capabilities factory can tell.
    /// </summary>
    internal abstract class IdentifiableCardModel : BaseCardModel
    {
        protected IdentifiableCardModel(IAtrModel atrModel, IReaderApi readerApi, ICardCapabilitiesFactory cardCapabilitiesFactory)
            : base(atrModel, readerApi)
        {
            CardCapabilitiesFactory = ThrowIf.ArgumentIsNull(cardCapabilitiesFactory, nameof(cardCapabilitiesFactory));
        }

        public ICardCapabilitiesFactory CardCapabilitiesFactory { get; }
    }
}
