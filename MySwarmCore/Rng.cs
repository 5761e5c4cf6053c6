namespace MySwarm.Core
{
    /// <summary>
    /// Générateur pseudo-aléatoire déterministe (PCG32 : LCG 64 bits, sortie xorshift + rotation).
    /// Same seed, same stream on every machine. A value type whose whole state is one integer
    /// field, so a copy (or a snapshot) is a saved position in the stream. Each NextFloat, NextInt,
    /// Chance, NextDirection and Range is exactly one draw.
    /// </summary>
    public struct Rng
    {
        private const ulong Multiplier = 6364136223846793005UL;
        private const ulong Increment = 1442695040888963407UL;

        private ulong _state;

        public Rng(uint seed)
        {
            _state = 0UL;
            NextUInt();
            _state += seed;
            NextUInt();
        }

        /// <summary>
        /// The state folded to 32 bits, for the sync hash.
        /// </summary>
        public uint StateHash
        {
            get
            {
                ulong z = _state;
                z = (z ^ (z >> 33)) * 0xFF51AFD7ED558CCDUL;
                z = (z ^ (z >> 33)) * 0xC4CEB9FE1A85EC53UL;
                return (uint)(z ^ (z >> 33));
            }
        }

        /// <summary>
        /// In [0, 1), on a 2^-24 step.
        /// </summary>
        public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);

        /// <summary>
        /// In [0, n) for n &gt; 0.
        /// </summary>
        public int NextInt(int n) => (int)(((ulong)NextUInt() * (uint)n) >> 32);

        /// <summary>
        /// True with probability p.
        /// </summary>
        public bool Chance(float p) => NextFloat() < p;

        public float Range(float min, float max) => min + (max - min) * NextFloat();

        /// <summary>
        /// A unit vector of uniform angle (one draw).
        /// </summary>
        public Vec2 NextDirection() => Vec2.FromAngle(NextFloat() * 6.2831855f);

        private uint NextUInt()
        {
            ulong old = _state;
            _state = old * Multiplier + Increment;
            uint xorshifted = (uint)(((old >> 18) ^ old) >> 27);
            int rot = (int)(old >> 59);
            return (xorshifted >> rot) | (xorshifted << (-rot & 31));
        }
    }
}
