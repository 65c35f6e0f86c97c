using System;

namespace WarOfTimes.Math
{
    /// <summary>
    /// PCG32 random number generator: small, fast, and decent statistical quality
    /// for its size.
    /// </summary>
    public struct Pcg32
    {
        const ulong Multiplier = 6364136223846793005UL;

        ulong _state;
        ulong _inc;

        public Pcg32(ulong seed, ulong sequence = 54UL)
        {
            _state = 0UL;
            _inc   = (sequence << 1) | 1UL;
            NextUInt();
            _state += seed;
            NextUInt();
        }

        /// <summary>The raw generator state: the whole of what a replacement needs to carry on exactly where this one would have.</summary>
        public ulong State => _state;

        public uint NextUInt()
        {
            ulong oldState = _state;
            _state = oldState * Multiplier + _inc;
            uint xorshifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
            int rot = (int)(oldState >> 59);
            return (xorshifted >> rot) | (xorshifted << (-rot & 31));
        }

        /// <summary>NextInt(bound): uniform integer in [0, bound). (NextInt(6) is a die roll)</summary>
        public int NextInt(int bound)
        {
            if (bound <= 0) throw new ArgumentOutOfRangeException(nameof(bound));
            uint b = (uint)bound;
            // Unbiased rejection: discard the values below 2^32 mod bound
            uint threshold = (uint)(0x100000000L - b) % b;
            uint r;
            do
            {
                r = NextUInt();
            }
            while (r < threshold);

            return (int)(r % b);
        }

        /// <summary>Range(min, maxExclusive): uniform integer in [min, maxExclusive).</summary>
        public int Range(int min, int maxExclusive) => min + NextInt(maxExclusive - min);

        /// <summary>A value in [0, 1) as fixed point.</summary>
        public Fix64 NextFix01()
        {
            return Fix64.FromRaw((long)(NextUInt() >> (32 - Fix64.FractionalBits)));
        }

        /// <summary>True with the given percent probability (0..100).</summary>
        public bool Chance(int percent) => NextInt(100) < percent;
    }
}
