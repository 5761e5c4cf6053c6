using UnityEngine;

namespace MySwarm.Presentation
{
    /// <summary>One piece of music cut into stem layers.</summary>
    [System.Serializable]
    public sealed class MusicPiece
    {
        public string Name;
        public MusicRole Role;
        /// <summary>Song wave gate: the best piece of a role whose FromWave is
        /// at or below the current wave wins (ties keep the earliest piece in
        /// the bank, so the wave-1 pieces are the defaults).</summary>
        public int FromWave = 1;
        /// <summary>Stem layers from the base (index 0) up; null entries are
        /// silence.</summary>
        public AudioClip[] Layers = new AudioClip[0];
        /// <summary>Per-layer mix trim.</summary>
        public float[] Gains = new float[0];
        public float Volume = 1f;
        /// <summary>Loop range in clip seconds: past LoopEnd the piece starts
        /// again at LoopStart on the other deck with a short cross-fade. Zero
        /// end = the clips loop on their own.</summary>
        public float LoopStart;
        public float LoopEnd;
    }

    public sealed class MusicBank : ScriptableObject
    {
        public MusicPiece[] Pieces = new MusicPiece[0];

        /// <summary>The song for the wave the run is on: among the role's
        /// pieces at or below the wave, the one with the highest FromWave;
        /// with none there, the one with the lowest FromWave.</summary>
        public MusicPiece Find(MusicRole role, int wave)
        {
            MusicPiece best = null;
            // A null bank array yields no piece.
            if (Pieces == null)
                return null;
            foreach (MusicPiece piece in Pieces)
            {
                // Null pieces, pieces of other roles, and pieces without layers are never chosen.
                if (piece == null || piece.Role != role || piece.Layers == null || piece.Layers.Length == 0)
                    continue;
                if (best == null)
                    best = piece;
                else
                {
                    bool pieceIn = piece.FromWave <= wave;
                    bool bestIn = best.FromWave <= wave;
                    // For wave 5 with FromWave 1, 4 and 8, the piece at 4 wins. For wave 0 with
                    // FromWave 3 and 8, the piece at 3 wins. Both comparisons are strict, so on a
                    // tie the earlier piece stays.
                    if (pieceIn ? !bestIn || piece.FromWave > best.FromWave
                            : !bestIn && piece.FromWave < best.FromWave)
                        best = piece;
                }
            }

            return best;
        }
    }

    /// <summary>The music's mood: how many layers play. Menus play the base
    /// layer; a run builds layers with waves, crowd, elites and hero
    /// danger.</summary>
    public static class MusicMood
    {
        /// <summary>Most layers a piece plays.</summary>
        public const int MaxLayers = 5;
        /// <summary>Layer floors by enemy count.</summary>
        public const int CrowdBusy = 40;
        public const int CrowdHeavy = 150;
        /// <summary>All layers from this many enemies.</summary>
        public const int CrowdSwarm = 300;
        public const int WaveBusy = 4;
        public const int WaveHeavy = 12;
        public const float LowHp = 0.3f;
        public const int MenuLayers = 1;
        public const int BossLayers = 5;

        /// <summary>The run's target layer count: waves and crowd build it,
        /// a live elite lifts it to four, a swarm or low health to all
        /// five.</summary>
        public static int RunLayers(int wave, int enemies, bool eliteAlive, float hpShare)
        {
            // Each later check overwrites the earlier ones, so the highest threshold met decides.
            // Wave 2 with 160 enemies gives 4; any wave below 30% health gives 5.
            int layers = 2;
            if (wave >= WaveBusy || enemies >= CrowdBusy)
                layers = 3;
            if (wave >= WaveHeavy || enemies >= CrowdHeavy || eliteAlive)
                layers = 4;
            if (enemies >= CrowdSwarm || hpShare < LowHp)
                layers = MaxLayers;
            return layers;
        }
    }
}
