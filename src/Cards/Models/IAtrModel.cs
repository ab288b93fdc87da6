using System.Collections.Generic;

namespace QuaroFen.Tortenix.Workbench.Core.Cards.Models
{
    /// <summary>
    /// An answer to reset, parsed as ISO 7816-3 lays it out.
    /// </summary>
    internal interface IAtrModel
    {
        byte[] Bytes { get; }

        byte[] HistoricalBytes { get; }

        /// <summary>
        /// The protocols the interface bytes indicate (0 for T=0, 1 for T=1, ...).
        /// </summary>
        IReadOnlyList<int> Protocols { get; }

        /// <summary>
        /// The form a PC/SC reader gives a contactless card: 3B 8n 80 01, then the historical bytes.
        /// </summary>
        bool IsContactless { get; }

        /// <summary>
        /// The standard byte of a PC/SC part 3 storage card (its historical bytes start 80 4F 0C
        /// A0 00 00 03 06); null for other cards.
        /// </summary>
        byte? StorageCardStandard { get; }
    }
}
