/*
 * Folds values into a 64-bit FNV-1a hash one byte at a time, lowest byte first, so the checksum
 * depends on the raw bits and the order of calls. Until the first Add, Value reports the offset
 * basis.
 */
using System.Runtime.CompilerServices;

namespace WarOfTimes.Math
{
    /// <summary>
    /// FNV-1a 64-bit hash accumulator for deterministic state checksums.
    /// </summary>
    public struct StateHasher
    {
        const ulong Offset = 14695981039346656037UL; // FNV-1a 64-bit offset basis
        const ulong Prime = 1099511628211UL; // 2^40 + 0x1B3

        ulong _hash;
        bool _started;

        public ulong Value => _started ? _hash : Offset;

        public void Add(long value) => Add((ulong)value);
        /// <summary>
        /// Going through uint zero-extends the value, so -1 hashes as 0x00000000FFFFFFFF, not like
        /// Add((long)-1).
        /// </summary>
        public void Add(int value) => Add((ulong)(uint)value);
        public void Add(Fix64 value) => Add(value.Raw);
        public void Add(FixVec2 value) { Add(value.X.Raw); Add(value.Z.Raw); }

        public void Add(ulong value)
        {
            // A default struct holds zero, so the basis is seeded on first use.
            if (!_started) { _hash = Offset; _started = true; }
            ulong h = _hash;
            for (int i = 0; i < 8; i++)
            {
                h ^= value & 0xFF;
                h *= Prime;
                value >>= 8;
            }
            _hash = h;
        }
    }
}
