using MySwarm.Core;
using MySwarm.Sim;

namespace MySwarm.Meta
{
    /// <summary>Ce qu'une run retient : le bilan de l'écran de défaite.</summary>
    public struct RunSummary
    {
        /// <summary>
        /// A value type: assigning it copies it, so editing a copy leaves the original unchanged.
        /// </summary>
        public int Wave, Kills, Elites, Bosses, Level, Ticks, Shards;
        public bool NewBestWave;
        public int MissionsDone;
        public HeroKind Hero;
        /// <summary>L'XP du héros sur cette run, et ses niveaux avant et après.</summary>
        public int HeroXp, HeroLevelBefore, HeroLevelAfter, HeroXpTotal;
    }
}
