namespace MySwarm.Core
{
    /// <summary>
    /// Petites fonctions numériques (bornes, interpolation).
    /// </summary>
    public static class MathUtil
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);

        public static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);

        public static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        /// <summary>
        /// a + (b - a)·t, t not clamped.
        /// </summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}
