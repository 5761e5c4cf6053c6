namespace MySwarm.Meta
{
    /// <summary>
    /// Count is the number of actions, not a key, and must stay last.
    /// </summary>
    public enum KeyAction : byte { Up, Down, Left, Right, Dash, SpellA, SpellE, SpellR, Revive, Count }
}
