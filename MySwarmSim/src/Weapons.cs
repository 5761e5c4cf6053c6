namespace MySwarm.Sim;

/// <summary>
/// Weapon indices and ownership limits.
/// </summary>
public static class Weapons
{
    // Canonical weapon indices.
    public const int Lames   = 0;
    public const int Arc     = 1;
    public const int Nova    = 2;
    public const int Trainee = 3;
    public const int Missiles = 4;
    public const int Drone   = 5;
    public const int Chakram = 6;
    public const int Epines  = 7;
    /// <summary>
    /// Count is one past the last index, so indices run 0 to Count-1; a new weapon takes index 8
    /// and raises Count.
    /// </summary>
    public const int Count   = 8;

    public const int MaxOwned = 4;   // at most four weapons owned at once
    public const int MaxLevel = 5;   // a weapon levels up to 5 before it can evolve
    public const int EvolutionsPerWeapon = 3;
}
