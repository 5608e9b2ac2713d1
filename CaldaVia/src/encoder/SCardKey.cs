/*
 * Holds a card key's bytes together with a key number and version. Equals compares only the Key
 * bytes, through a structural comparer, so keys with the same bytes but a different KeyNo or
 * KeyVersion compare equal. Length, the indexer and ToString all read Key, and ToString formats it
 * as hex with no separator.
 */
using System;
using System.Collections;
using libPCSC;

namespace CaldaVia.encoder
{
    public struct SCardKey : IEquatable<SCardKey>
    {
        public byte[] Key { get; set; }
        public int KeyNo { get; set; }
        public int KeyVersion { get; set; }

        public int Length => Key.Length;

        public byte this[int i] => Key[i];

        public override string ToString()
        {
            return ByteBuffer.HexStringFromBytes(Key, "");
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            return Equals((obj as SCardKey?).GetValueOrDefault());
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiplications wrap on overflow instead of throwing in a
                // checked build.
                var hashCode = StructuralComparisons.StructuralEqualityComparer.GetHashCode(Key);
                hashCode = (hashCode * 397) ^ KeyNo;
                hashCode = (hashCode * 397) ^ KeyVersion;
                return hashCode;
            }
        }

        public static bool operator ==(SCardKey left, SCardKey right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SCardKey left, SCardKey right)
        {
            return !(left == right);
        }

        public bool Equals(SCardKey other)
        {
            return StructuralComparisons.StructuralEqualityComparer.Equals(other.Key, Key);
        }
    }
}
