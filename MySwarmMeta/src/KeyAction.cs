namespace MySwarm.Meta
{
    /// <summary>
    /// Count is the number of actions, not a key, and must stay last.
    /// </summary>
    public enum KeyAction : byte { Up, Down, Left, Right, Dash, SpellA, SpellE, SpellR, Revive, Count,
        Ability0 = SpellA, Ability1 = SpellE, Ability2 = SpellR, // les sorts dans l'ordre Ability.Spell0 (HUD)
        Spell = SpellA, Double = SpellE, Ultimate = SpellR }      // les mêmes, nommés par la page des héros
}
