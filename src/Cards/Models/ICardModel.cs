using System.Collections.Generic;

namespace QuaroFen.Tortenix.Workbench.Core.Cards.Models
{
    /// <summary>
    /// A card in a reader, known by its answer to reset.
    /// </summary>
    internal interface ICardModel
    {
        IEnumerable<byte> Atr { get; }
    }
}
