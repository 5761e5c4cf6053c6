using System;

namespace MySwarm.Sim;

/// <summary>
/// Weapon tags — the vocabulary a weapon slot uses to buy into a class keystone. A tag is a
/// pure modifier identity: it carries no play state of its own.
/// </summary>
[Flags]
public enum Tag : ushort
{
    /// <summary>
    /// Each tag is one bit so a weapon can combine several; ushort leaves bits 12 to 15 free. None
    /// is zero, so HasFlag(None) is always true.
    /// </summary>
    None        = 0,
    Projectile  = 1 << 0,   // a shot or thrown object
    Critique    = 1 << 1,   // a close-range shot
    Sort        = 1 << 2,   // a familiar summon
    Hate        = 1 << 3,   // small, recallable, reduced hate
    Invocation  = 1 << 4,   // calls another fighter
    Arme        = 1 << 5,   // a rideable weapon form
    Feu         = 1 << 6,   // fire damage over time
    Givre       = 1 << 7,   // reduces speed or fire rate
    Foudre      = 1 << 8,   // burst damage
    Pv          = 1 << 9,   // life
    Armure      = 1 << 10,  // defence or protection
    Zone        = 1 << 11,  // a ground area
}
