namespace MySwarm.Meta
{
    /// <summary>Ce que compte une mission.</summary>
    public enum MissionKind : byte { Bosses, Elites, Kills, Wave, HeroWave, Level, WeaponLevel, Minutes }
    /// <summary>
    /// The save never stores these. Missions are rebuilt from the day number.
    /// </summary>
    public enum MissionTier : byte { Easy, Medium, Hard }
}
