using System;

namespace MySwarm.Core
{
    /// <summary>
    /// Horloge à pas fixe : turns real frame time into whole simulation ticks of 1/60 s (the sim's
    /// Dt). The fraction of a tick left over is kept for the next frame and read as Alpha for
    /// interpolation. A long frame runs at most MaxTicksPerFrame ticks; the rest of its time is
    /// dropped rather than replayed as a burst.
    /// </summary>
    public sealed class FixedClock
    {
        private const int TicksPerSecond = 60;
        private const int MaxTicksPerFrame = 8;

        private double _acc; // en ticks

        /// <summary>
        /// Fraction of a tick accumulated and not yet run, in [0, 1).
        /// </summary>
        public float Alpha => (float)_acc;

        /// <summary>
        /// Adds a frame's real time; returns how many ticks to run now.
        /// </summary>
        public int Advance(float realSeconds)
        {
            _acc += realSeconds * (double)TicksPerSecond;
            if (_acc < 1.0) return 0;
            double whole = Math.Floor(_acc);
            _acc -= whole;
            return whole > MaxTicksPerFrame ? MaxTicksPerFrame : (int)whole;
        }

        /// <summary>
        /// Forgets the time accumulated (new world, end of a pause).
        /// </summary>
        public void Reset() => _acc = 0.0;
    }
}
