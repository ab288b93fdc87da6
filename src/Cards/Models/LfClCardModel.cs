namespace QuaroFen.Tortenix.Workbench.Core.Cards.Models
{
    using QuaroFen.Tortenix.Workbench.Core.Cards.Capabilities;
    using QuaroFen.Tortenix.Workbench.Core.Cards.Models.BaseClasses;
    using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

    /// <summary>
    /// A card model for low frequency, contactless cards.
    /// </summary>
    internal class LfClCardModel : IdentifiableCardModel
    {
        /// <summary>
        /// Creates a new <see cref="LfClCardModel"/>.
        /// </summary>
        /// <param name="atrModel">The <see cref="IAtrModel"/> associated with this card model.</param>
        /// <param name="readerApi">The <see cref="IReaderApi"/> used to communicate with one or more cards.</param>
        /// <param name="cardCapabilitiesFactory">The <see cref="ICardCapabilitiesFactory"/> used to determine supported applets on a card.</param>
        public LfClCardModel(IAtrModel atrModel, IReaderApi readerApi, ICardCapabilitiesFactory cardCapabilitiesFactory)
            : base(atrModel, readerApi, cardCapabilitiesFactory)
        {
        }
    }
}
