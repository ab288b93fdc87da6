using System.Collections.Generic;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;

namespace QuaroFen.Tortenix.Workbench.Core.Cards.Models.BaseClasses
{
    /// <summary>
    /// A card, its parsed ATR, and the API of the reader that holds it.
    /// </summary>
    internal abstract class BaseCardModel : ICardModel
    {
        protected BaseCardModel(IAtrModel atrModel, IReaderApi readerApi)
        {
            AtrModel = ThrowIf.ArgumentIsNull(atrModel, nameof(atrModel));
            ReaderApi = ThrowIf.ArgumentIsNull(readerApi, nameof(readerApi));
        }

        public IAtrModel AtrModel { get; }

        public IReaderApi ReaderApi { get; }

        public IEnumerable<byte> Atr => AtrModel.Bytes;
    }
}
