using QuaroFen.Tortenix.Workbench.Core.Cards.Models.BaseClasses;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;

namespace QuaroFen.Tortenix.Workbench.Core.Cards.Models
{
    /// <summary>
    /// Any other card: a contact card, or a chip such as a reader's SE processor.
    /// </summary>
    internal class ContactCardModel : BaseCardModel
    {
        public ContactCardModel(IAtrModel atrModel, IReaderApi readerApi) : base(atrModel, readerApi)
        {
        }
    }
}
