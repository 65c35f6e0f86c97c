using WarOfTimes.Math;

namespace WarOfTimes.Sim.Map {
    /// <summary>
    /// Hash-based terrain noise in fixed point: no floats, so two runs of the same seed produce
    /// the same map on any machine. Lattice values hash to integers.
    /// </summary>
    public static class FixNoise {
        // Cheap avalanche: a few multiplies with overflow wrapping identically everywhere.
        private static long LatticeRaw(uint seed, int x, int y) {
            uint h = seed ^ (uint)x * 0x27D4EB2Du ^ (uint)y * 0x165667B1u;
            h = (h ^ (h >> 15)) * 0x85EBCA77u;
            h = (h ^ (h >> 13)) * 0xC2B2AE3Du;
            h = h ^ (h >> 16);
            return (h >> 16) & 0xFFFF; // [0,1) in 16 fractional bits
        }

        // Floored division so negative coordinates tile the same as positive ones.
        private static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

        // Raw result is [0,1) at 2^16; intermediates are renormalized so every step fits in
        // long regardless of shift arithmetic on any target.
        private static long SmoothRaw(long t) => (t * t >> 16) * (3L * 65536 - 2 * t) >> 16;

        /// <summary>
        /// Smooth value noise in [0,1) at world-space coordinates, with lattice cells every
        /// <paramref name="period"/> units. x or y may be negative.
        /// </summary>
        public static Fix64 Value(uint seed, int x, int y, int period) {
            int cx = FloorDiv(x, period), cy = FloorDiv(y, period);
            long tx = ((long)(x - cx * period) << 16) / period;
            long ty = ((long)(y - cy * period) << 16) / period;
            long sx = SmoothRaw(tx), sy = SmoothRaw(ty);
            long v00 = LatticeRaw(seed, cx, cy), v10 = LatticeRaw(seed, cx + 1, cy);
            long v01 = LatticeRaw(seed, cx, cy + 1), v11 = LatticeRaw(seed, cx + 1, cy + 1);
            long top = v00 + ((v10 - v00) * sx >> 16);
            long bot = v01 + ((v11 - v01) * sx >> 16);
            return Fix64.FromRaw(top + ((bot - top) * sy >> 16));
        }

        /// <summary>Smooth octaves each halving the lattice period and contributing half as much.</summary>
        public static Fix64 Fractal(uint seed, int x, int y, int period, int octaves) {
            long sum = 0, norm = 0, weight = 1 << octaves;
            for (int o = 0; o < octaves && period >= 1; o++, period >>= 1, weight >>= 1) {
                sum += Value(seed + (uint)(o * 0x9E3779B9u), x, y, period).Raw * weight;
                norm += weight;
            }
            return Fix64.FromRaw(sum / norm);
        }

        /// <summary>Hermite smoothstep of v between edge0 and edge1, clamped [0,1].</summary>
        public static Fix64 SmoothStep(Fix64 edge0, Fix64 edge1, Fix64 v) {
            if (v <= edge0) return Fix64.Zero;
            if (v >= edge1) return Fix64.One;
            long t = (((v - edge0).Raw << 16) / (edge1 - edge0).Raw);
            return Fix64.FromRaw(SmoothRaw(t));
        }

        public static Fix64 Lerp(Fix64 a, Fix64 b, Fix64 t) => a + (b - a) * t;
    }
}
