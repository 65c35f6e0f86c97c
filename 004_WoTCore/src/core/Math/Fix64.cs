using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace WarOfTimes.Math
{
    /// <summary>
    /// Signed fixed-point number used for all simulation values.
    /// Q47.16: 16 fractional bits, resolution ~1/65536.
    /// Float (and therefore double math) never enters the simulation:
    /// every gameplay value is one of these.
    /// </summary>
    [Serializable]
    public readonly struct Fix64 : IEquatable<Fix64>, IComparable<Fix64>
    {
        public const int FractionalBits = 16;
        public const long OneRaw        = 1L << FractionalBits;  // 65536
        const long FractionMask         = OneRaw - 1;            // 65535
        const long HalfRaw              = OneRaw >> 1;           // 32768

        public readonly long Raw;

        Fix64(long raw) { Raw = raw; }

        public static Fix64 FromRaw(long raw) => new Fix64(raw);

        /// <summary>Whole number n, exact.</summary>
        public static Fix64 FromInt(int value) => new Fix64((long)value << FractionalBits);

        /// <summary>n/d, rounded toward zero. Exact identity: Ratio(k*d, d) == FromInt(k).</summary>
        public static Fix64 Ratio(long numerator, long denominator)
        {
            if (denominator == 0) throw new DivideByZeroException();
            return new Fix64((numerator << FractionalBits) / denominator);
        }

        // ---- Arithmetic -------------------------------------------------------

        public static Fix64 operator +(Fix64 a, Fix64 b) => new Fix64(a.Raw + b.Raw);
        public static Fix64 operator -(Fix64 a, Fix64 b) => new Fix64(a.Raw - b.Raw);
        public static Fix64 operator -(Fix64 a) => new Fix64(-a.Raw);

        /// <summary>
        /// Overflow-safe fixed multiply. NOT a plain (a*b)>>16, which overflows long before
        /// the result does: decomposes as a = ah*2^16 + al and sums the partial products.
        /// </summary>
        public static Fix64 operator *(Fix64 a, Fix64 b) => new Fix64(MulRaw(a.Raw, b.Raw));

        /// <summary>Scale by a whole number, exact.</summary>
        public static Fix64 operator *(Fix64 a, int b) => new Fix64(a.Raw * b);
        public static Fix64 operator *(int a, Fix64 b) => new Fix64(a * b.Raw);

        /// <summary>Fixed divide, rounds toward zero.</summary>
        public static Fix64 operator /(Fix64 a, Fix64 b)
        {
            if (b.Raw == 0) throw new DivideByZeroException();
            // Known limitation: a.Raw << 16 overflows once |a| reaches 2^31.
            return new Fix64((a.Raw << FractionalBits) / b.Raw);
        }

        /// <summary>Divide by a whole number, exact.</summary>
        public static Fix64 operator /(Fix64 a, int b)
        {
            if (b == 0) throw new DivideByZeroException();
            return new Fix64(a.Raw / b);
        }

        /// <summary>Fixed multiply on raw values, the low partial product rounded to nearest.</summary>
        public static long MulRaw(long a, long b)
        {
            long ah = a >> FractionalBits, al = a & FractionMask;
            long bh = b >> FractionalBits, bl = b & FractionMask;
            return (ah * bh << FractionalBits) + ah * bl + al * bh + (al * bl + HalfRaw >> FractionalBits);
        }

        // ---- Comparison -------------------------------------------------------

        public static bool operator ==(Fix64 a, Fix64 b) => a.Raw == b.Raw;
        public static bool operator !=(Fix64 a, Fix64 b) => a.Raw != b.Raw;
        public static bool operator <(Fix64 a, Fix64 b) => a.Raw < b.Raw;
        public static bool operator >(Fix64 a, Fix64 b) => a.Raw > b.Raw;
        public static bool operator <=(Fix64 a, Fix64 b) => a.Raw <= b.Raw;
        public static bool operator >=(Fix64 a, Fix64 b) => a.Raw >= b.Raw;

        public bool Equals(Fix64 other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is Fix64 f && Raw == f.Raw;
        public override int GetHashCode() => Raw.GetHashCode();
        public int CompareTo(Fix64 other) => Raw.CompareTo(other.Raw);

        // ---- General math -----------------------------------------------------

        public static Fix64 Abs(Fix64 v) => v.Raw < 0 ? new Fix64(-v.Raw) : v;
        public static int Sign(Fix64 v) => v.Raw > 0 ? 1 : v.Raw < 0 ? -1 : 0;
        public static Fix64 Min(Fix64 a, Fix64 b) => a.Raw <= b.Raw ? a : b;
        public static Fix64 Max(Fix64 a, Fix64 b) => a.Raw >= b.Raw ? a : b;
        public static Fix64 Clamp(Fix64 v, Fix64 lo, Fix64 hi) =>
            v.Raw < lo.Raw ? lo : v.Raw > hi.Raw ? hi : v;

        public static readonly Fix64 Zero = new Fix64(0);
        public static readonly Fix64 One = new Fix64(OneRaw);
        public static readonly Fix64 Half = new Fix64(HalfRaw);
        public static readonly Fix64 Two = new Fix64(OneRaw << 1);
        /// <summary>Smallest positive value (1/65536).</summary>
        public static readonly Fix64 Epsilon = new Fix64(1);
        public static readonly Fix64 MaxValue = new Fix64(long.MaxValue);
        public static readonly Fix64 MinValue = new Fix64(long.MinValue);

        /// <summary>Round toward -infinity (Math.floor). A negative value is NOT
        /// rounded toward zero: Floor(-0.5) == -1, Floor(-1) == -1.</summary>
        public static Fix64 Floor(Fix64 v) => new Fix64(v.Raw & ~FractionMask);
        public int FloorToInt() => (int)(Raw >> FractionalBits);
        public int RoundToInt() => (int)(Raw + HalfRaw >> FractionalBits);

        /// <summary>Integer square root for any non-negative v.</summary>
        public static Fix64 Sqrt(Fix64 v)
        {
            if (v.Raw < 0) throw new ArgumentOutOfRangeException(nameof(v), "Square root of a negative number");
            // Below 2^47 the input can be shifted up by 16 bits without overflow. Above it the
            // root is taken first and the result shifted by 8, giving up the lowest bits.
            if (v.Raw >= (1L << (63 - FractionalBits))) return new Fix64((long)ISqrt((ulong)v.Raw) << (FractionalBits / 2));
            return new Fix64((long)ISqrt((ulong)(v.Raw << FractionalBits)));
        }

        /// <summary>Integer square root, rounded down.</summary>
        public static ulong ISqrt(ulong n)
        {
            ulong rx = 0, sq = 1UL << 62;
            while (sq > n) sq >>= 2;
            while (sq != 0)
            {
                if (n >= rx + sq) { n -= rx + sq; rx = (rx >> 1) + sq; }
                else rx >>= 1;
                sq >>= 2;
            }
            return rx;
        }

        // ---- Trigonometry: integer only --------------------------------------
        //
        // Raw values are radians scaled by 2^16 and wrapped to [-pi, pi). These run
        // inside the simulation, where every machine must produce the same bits, so
        // the polynomial here is quantised to Q30 and may not be replaced with a
        // double sin/cos again: one ulp out anywhere and two players' arrows stop
        // hitting the same unit.

        const long Q30     = 1L << 30;
        // 1/(2k+1)! at Q30, k = 1..4.
        const long InvFact3 = 178956971;   // 1/3! = 1/6
        const long InvFact5 = 8947849;     // 1/5! = 1/120
        const long InvFact7 = 213045;      // 1/7! = 1/5040
        const long InvFact9 = 2959;        // 1/9!

        public static readonly Fix64 Pi = new Fix64(205887);   // round(pi * 65536)
        public static readonly Fix64 HalfPi = new Fix64(102944);   // round(pi/2 * 65536)
        public static readonly Fix64 TwoPi = new Fix64(411775);

        public static Fix64 Sin(Fix64 angle)
        {
            long x = angle.Raw % TwoPi.Raw;
            if (x > Pi.Raw) x -= TwoPi.Raw;
            else if (x < -Pi.Raw) x += TwoPi.Raw;
            if (x > HalfPi.Raw) x = Pi.Raw - x;
            else if (x < -HalfPi.Raw) x = -Pi.Raw - x;
            // Horner: sin = x - x^3/6 + x^5/120 - x^7/5040 + x^9/362880, all at Q30.
            // x is Q16, so x << 14 is the radian value in Q30.
            long y = x << 14;
            long y2 = y * y >> 30;
            long r = InvFact9;
            r = -InvFact7 + (r * y2 >> 30);
            r = InvFact5 + (r * y2 >> 30);
            r = -InvFact3 + (r * y2 >> 30);
            r = Q30 + (r * y2 >> 30);
            r = r * y >> 30;
            return new Fix64((r + (1 << 13)) >> 14);     // Q30 back to Q16, rounded
        }

        public static Fix64 Cos(Fix64 angle) => Sin(angle + HalfPi);

        /// <summary>Parses a decimal figure ("0.3", "12", "-1.5") into the exact fixed value it rounds to at 2^-16. Deterministic, culture-free, and invalid input throws: content data is authored, not user typed, so a bad value here is a mistake to be caught rather than recovered from.</summary>
        public static Fix64 Parse(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            string s = text.Trim();
            if (s.Length == 0) throw new FormatException("Empty number");
            int i = 0; bool neg = false;
            if (s[i] == '-' || s[i] == '+') { neg = s[i] == '-'; i++; }
            long whole = 0; int digits = 0;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') { whole = checked(whole * 10 + (s[i] - '0')); digits++; i++; }
            long frac = 0, fscale = 1; int fdigits = 0;
            if (i < s.Length && s[i] == '.')
            {
                i++;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') { if (fdigits < 9) { frac = frac * 10 + (s[i] - '0'); fscale *= 10; } fdigits++; i++; }
            }
            if (i != s.Length || digits + fdigits == 0) throw new FormatException("Not a number: " + text);
            if (whole >= (1L << 47)) throw new OverflowException("Number out of range: " + text);
            // Round half up when scaling the fraction to 2^-16, so every decimal figure
            // has one encoding.
            long mag = (whole << FractionalBits) + ((frac << FractionalBits) + fscale / 2) / fscale;
            return new Fix64(neg ? -mag : mag);
        }

        public float ToFloat() => Raw / (float)OneRaw;
        public double ToDouble() => Raw / (double)OneRaw;
        public override string ToString() => ToDouble().ToString("0.#####", CultureInfo.InvariantCulture);
    }
}
