/*
 * Parses an answer-to-reset byte array into its historical bytes, the protocols announced in TD
 * bytes, and two derived flags. Parsing starts at T0, whose high nibble marks which of TA, TB, TC
 * and TD follow, and repeats for each TD until one announces no further bytes. T0's low nibble
 * gives the historical byte count. Malformed or truncated input throws ArgumentException from the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaroFen.Tortenix.Workbench.Core.Cards.Models
{
    internal class AtrModel : IAtrModel
    {
        /// <summary>
        /// Compared only against the start of the historical bytes.
        /// </summary>
        private static readonly byte[] StorageCardPrefix = { 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06 };

        public AtrModel(byte[] atr)
        {
            if (atr == null || atr.Length < 2)
            {
                throw new ArgumentException("An ATR holds at least TS and T0.", nameof(atr));
            }

            // Stores the caller's array itself, so later changes to that array show through Bytes.
            Bytes = atr;
            var protocols = new List<int>();
            var index = 2;
            var indicator = atr[1] >> 4;
            var interfaceBytes = new List<byte>();
            while (true)
            {
                // TA, TB and TC are present as the indicator's low three bits say; TD as its fourth.
                for (var bit = 0; bit < 3; bit++)
                {
                    if ((indicator & (1 << bit)) != 0)
                    {
                        interfaceBytes.Add(ByteAt(atr, index++));
                    }
                }

                if ((indicator & 0x08) == 0)
                {
                    break;
                }

                var td = ByteAt(atr, index++);
                interfaceBytes.Add(td);
                // TD's low nibble is the protocol number and its high nibble the next indicator.
                // For 3B 8F 80 01, T0 = 8F announces TD1 only; TD1 = 80 gives protocol 0 and
                // announces TD2; TD2 = 01 gives protocol 1 and ends the loop at index 4.
                protocols.Add(td & 0x0F);
                indicator = td >> 4;
            }

            var historicalLength = atr[1] & 0x0F;
            // Bytes past the historical ones, such as a trailing check byte, are not read.
            HistoricalBytes = atr.Skip(index).Take(historicalLength).ToArray();
            if (HistoricalBytes.Length != historicalLength)
            {
                throw new ArgumentException($"The ATR {Convert.ToHexString(atr)} is shorter than its historical bytes.", nameof(atr));
            }

            // With no TD byte the list is { 0 }, and Distinct keeps first occurrences in their
            // order.
            Protocols = protocols.Count == 0 ? new[] { 0 } : protocols.Distinct().ToArray();
            // True only for the exact shape traced above: a T0 high nibble of 8 and interface
            // bytes 80 01.
            IsContactless = (atr[1] & 0xF0) == 0x80 && interfaceBytes.SequenceEqual(new byte[] { 0x80, 0x01 });
            // Needs at least one byte after the prefix; that byte becomes the value, and otherwise
            // the value is null.
            StorageCardStandard = HistoricalBytes.Length > StorageCardPrefix.Length && HistoricalBytes.Take(StorageCardPrefix.Length).SequenceEqual(StorageCardPrefix)
                ? HistoricalBytes[StorageCardPrefix.Length]
                : null;
        }

        public byte[] Bytes { get; }

        public byte[] HistoricalBytes { get; }

        public IReadOnlyList<int> Protocols { get; }

        public bool IsContactless { get; }

        public byte? StorageCardStandard { get; }

        private static byte ByteAt(byte[] atr, int index)
        {
            return index < atr.Length ? atr[index] : throw new ArgumentException($"The ATR {Convert.ToHexString(atr)} ends inside its interface bytes.", nameof(atr));
        }
    }
}
