using System;

namespace MySwarm.Core
{
    /// <summary>
    /// Maths déterministes : mêmes bits sur toutes les machines (lock-step réseau).
    /// Only IEEE-exact operations (+, -, *, /, Sqrt, Round) in double, then one rounding to float:
    /// no MathF.Sin/Cos/Atan2/Pow, whose results vary between runtimes.
    /// </summary>
    public static class DetMath
    {
        private const double HalfPi = 1.5707963267948966;
        private const double Pi = 3.141592653589793;

        public static float Sin(float x) => SinQuadrant(x, 0);

        public static float Cos(float x) => SinQuadrant(x, 1);

        /// <summary>
        /// Angle of (x, y) in radians, in [-π, π] like Math.Atan2; 0 for (0, 0).
        /// </summary>
        public static float Atan2(float y, float x)
        {
            double ax = Math.Abs((double)x);
            double ay = Math.Abs((double)y);
            double hi = Math.Max(ax, ay);
            if (hi == 0.0) return 0f;
            double t = Math.Min(ax, ay) / hi;
            // atan(t) = 2 atan(u), u = t / (1 + sqrt(1 + t²)) <= tan(π/8), twice: |v| <= 0.0985
            double u = t / (1.0 + Math.Sqrt(1.0 + t * t));
            double v = u / (1.0 + Math.Sqrt(1.0 + u * u));
            double v2 = v * v;
            double a = v * (1.0 - v2 * (1.0 / 3 - v2 * (1.0 / 5 - v2 * (1.0 / 7 - v2 * (1.0 / 9 - v2 * (1.0 / 11))))));
            a *= 4.0;
            if (ay > ax) a = HalfPi - a;
            if (x < 0f) a = Pi - a;
            if (y < 0f) a = -a;
            return (float)a;
        }

        /// <summary>
        /// b^e by repeated squaring (exact for small cases); a negative e gives 1 / b^-e.
        /// </summary>
        public static float Pow(float b, int e)
        {
            if (e < 0) return 1f / Pow(b, -e);
            float result = 1f;
            while (e > 0)
            {
                if ((e & 1) != 0) result *= b;
                b *= b;
                e >>= 1;
            }
            return result;
        }

        /// <summary>
        /// sin(x + shift·π/2): reduction to r in [-π/4, π/4], then the Taylor series of sin or cos of r.
        /// </summary>
        private static float SinQuadrant(float x, int shift)
        {
            double k = Math.Round(x / HalfPi);
            double r = x - k * HalfPi;
            int q = ((int)(long)k + shift) & 3;
            double r2 = r * r;
            double s = r * (1.0 - r2 / 6 * (1.0 - r2 / 20 * (1.0 - r2 / 42 * (1.0 - r2 / 72 * (1.0 - r2 / 110 * (1.0 - r2 / 156))))));
            double c = 1.0 - r2 / 2 * (1.0 - r2 / 12 * (1.0 - r2 / 30 * (1.0 - r2 / 56 * (1.0 - r2 / 90 * (1.0 - r2 / 132)))));
            switch (q)
            {
                case 0: return (float)s;
                case 1: return (float)c;
                case 2: return (float)-s;
                default: return (float)-c;
            }
        }
    }
}
