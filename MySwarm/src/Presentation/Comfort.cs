using UnityEngine;

namespace MySwarm.Presentation
{
    /// <summary>
    /// Plain statics: the values last only while the game runs.
    /// </summary>
    public static class Comfort
    {
        // The comfort switches: flash strength and damage numbers.
        public static float Flash = 1.0f;
        public static bool DamageNumbers = true;

        // The flash strength the soft setting uses.
        public const float SoftFlash = 0.3f;
    }
}
