using System;
using System.Collections.Generic;
using QuaroFen.Tortenix.Workbench.Core.Cards.Models;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    /// <summary>
    /// Watches PC/SC for readers and cards, and keeps a model of each reader present.
    /// </summary>
    internal interface IReadersService
    {
        IEnumerable<IReaderModel> Readers { get; }

        /// <summary>
        /// Raised after the reader has been added to <see cref="Readers"/>.
        /// </summary>
        event EventHandler<IReaderModel> ReaderAdded;

        event EventHandler<IReaderModel> ReaderRemoved;

        /// <summary>
        /// Raised after the card has become its reader's SmartCard.
        /// </summary>
        event EventHandler<ICardModel> SmartCardPresented;

        void Start();

        void Stop();

        /// <summary>
        /// Waits for a reader whose serial number or name is <paramref name="id"/>.
        /// </summary>
        bool WaitForReaderToAppear(string id, int timeoutMs, out IReaderModel readerModel);

        bool WaitForReaderToDisappear(string id, int timeoutMs);
    }
}
