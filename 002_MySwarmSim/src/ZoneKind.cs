namespace MySwarm.Sim;

/// <summary>Named ground areas.</summary>
public enum ZoneKind : byte
{
    /// <summary>
    /// Values are explicit, so appending a kind keeps existing numbers stable.
    /// </summary>
    Flame = 0, Wake = 1, Rail = 2, Sanctuary = 3, Tornado = 4, InkWall = 5, InkVortex = 6,
}
