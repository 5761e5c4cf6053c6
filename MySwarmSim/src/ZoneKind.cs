namespace MySwarm.Sim;

/// <summary>Named ground areas.</summary>
public enum ZoneKind : byte
{
    /// <summary>
    /// Values are explicit, so appending a kind keeps existing numbers stable.
    /// </summary>
    Flame = 0, Wake = 1, Rail = 2, Sanctuary = 3, Tornado = 4, InkWall = 5, InkVortex = 6,
    // Kinds the presentation draws and the simulation never makes.
    Needles = 7, Curtain = 8, SpearLane = 9, Crucifix = 10, Tremor = 11, Candles = 12,
    PlagueCross = 13,
}
