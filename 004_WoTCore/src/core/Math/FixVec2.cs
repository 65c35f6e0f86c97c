/*
 * Holds a pair of Fix64 values on X and Z and does vector math on them with Fix64 operators, so
 * every result stays in fixed point. Length and Normalized go through Fix64.Sqrt and the fixed
 * divide, while LengthSquared and DistanceSquared skip the root.
 */
using System;

namespace WarOfTimes.Math
{
    /// <summary>
    /// 2D fixed-point vector on the simulation's XZ plane.
    /// </summary>
    [Serializable]
    public readonly struct FixVec2 : IEquatable<FixVec2>
    {
        public readonly Fix64 X;
        public readonly Fix64 Z;

        public FixVec2(Fix64 x, Fix64 z) { X = x; Z = z; }

        public static FixVec2 FromInts(int x, int z) => new FixVec2(Fix64.FromInt(x), Fix64.FromInt(z));

        public static FixVec2 operator +(FixVec2 a, FixVec2 b) => new FixVec2(a.X + b.X, a.Z + b.Z);
        public static FixVec2 operator -(FixVec2 a, FixVec2 b) => new FixVec2(a.X - b.X, a.Z - b.Z);
        public static FixVec2 operator -(FixVec2 a) => new FixVec2(-a.X, -a.Z);
        public static FixVec2 operator *(FixVec2 a, Fix64 s) => new FixVec2(a.X * s, a.Z * s);
        public static FixVec2 operator *(Fix64 s, FixVec2 a) => new FixVec2(a.X * s, a.Z * s);
        public static FixVec2 operator /(FixVec2 a, Fix64 s) => new FixVec2(a.X / s, a.Z / s);

        public static bool operator ==(FixVec2 a, FixVec2 b) => a.X == b.X && a.Z == b.Z;
        public static bool operator !=(FixVec2 a, FixVec2 b) => !(a == b);

        public static Fix64 Dot(FixVec2 a, FixVec2 b) => a.X * b.X + a.Z * b.Z;

        /// <summary>
        /// Each product goes through the rounded fixed multiply; for example, (3, 4) gives 9 + 16 =
        /// 25.
        /// </summary>
        public Fix64 LengthSquared => X * X + Z * Z;
        public Fix64 Length => Fix64.Sqrt(LengthSquared);
        public bool IsZero => X.Raw == 0 && Z.Raw == 0;

        /// <summary>Unit vector; zero if full length is zero.</summary>
        public FixVec2 Normalized
        {
            get
            {
                var len = Length;
                // A zero vector returns Zero here, because dividing by a zero length would throw
                // DivideByZeroException in Fix64.
                return len.Raw == 0 ? Zero : new FixVec2(X / len, Z / len);
            }
        }

        /// <summary>
        /// Shortens the vector to a length of at most max, keeping its direction.
        /// </summary>
        public FixVec2 ClampLength(Fix64 max)
        {
            var lenSq = LengthSquared;
            // Squares are compared first, so the root and divide only run when shortening is
            // needed. With (3, 4) and max 10, 25 <= 100 and the vector comes back unchanged. With
            // max 2.5, len is 5, the scale is 0.5, and the result is (1.5, 2).
            if (lenSq <= max * max) return this;
            var len = Fix64.Sqrt(lenSq);
            return len.Raw == 0 ? Zero : this * (max / len);
        }

        public static Fix64 DistanceSquared(FixVec2 a, FixVec2 b)
        {
            var dx = a.X - b.X;
            var dy = a.Z - b.Z;
            return dx * dx + dy * dy;
        }

        public bool Equals(FixVec2 other) => this == other;
        public override bool Equals(object obj) => obj is FixVec2 v && this == v;
        /// <summary>
        /// The multiply binds tighter than the XOR. Both hashes come from Raw, so equal vectors
        /// always hash equally.
        /// </summary>
        public override int GetHashCode() => X.GetHashCode() * 397 ^ Z.GetHashCode();
        public override string ToString() => $"({X}, {Z})";

        public static readonly FixVec2 Zero = new FixVec2(Fix64.Zero, Fix64.Zero);
    }
}
