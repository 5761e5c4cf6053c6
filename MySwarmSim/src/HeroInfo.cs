/*
 * Holds one hero's menu card: its kind, id, display name, role, style blurb, difficulty, and
 * ability names and texts.
 */
namespace MySwarm.Sim
{
    /// <summary>Fiche d'un héros affichée au menu.</summary>
    public sealed class HeroInfo
    {
        public HeroKind Kind;
        public string Id;
        public string Name;
        public string Role;
        public string Style;
        public int Difficulty;
        public string[] AbilityNames;
        public string[] AbilityTexts;
    }
}
