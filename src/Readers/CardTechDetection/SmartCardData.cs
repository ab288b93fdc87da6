/*
 * Holds a byte sequence as a value compared by content: the constructor copies its input, and
 * equality, hashing and operators all read through Data, so default and empty instances behave
 * alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.CardTechDetection
{
    public readonly struct SmartCardData : IEquatable<SmartCardData>
    {
        public static readonly SmartCardData None = default;

        private readonly byte[] _data;

        public IReadOnlyCollection<byte> Data => _data ?? Array.Empty<byte>();

        public SmartCardData(IEnumerable<byte> data)
        {
            var bytes = data?.ToArray();
            // Null and empty input both store null, so new SmartCardData(new byte[0]) == None.
            _data = bytes is not null && bytes.Length > 0 ? bytes : null;
        }

        public bool Equals(SmartCardData other) => Data.SequenceEqual(other.Data);
        public override bool Equals(object obj) => obj is SmartCardData other && Equals(other);
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                // Order matters: {1,2} hashes to (17*31+1)*31+2 = 16370, {2,1} to 16400; unchecked
                // lets long inputs wrap.
                foreach (byte b in Data)
                    hash = hash * 31 + b;
                return hash;
            }
        }

        public static bool operator ==(SmartCardData left, SmartCardData right) => left.Equals(right);
        public static bool operator !=(SmartCardData left, SmartCardData right) => !(left == right);
    }
}
