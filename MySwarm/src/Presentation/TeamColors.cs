using UnityEngine;

namespace MySwarm.Presentation;

/// <summary>Team shades shared by everything that has to agree on whose color is whose</summary>
public static class TeamColors
{
    /// <summary>
    /// The hero index goes to Palette.Team unchanged.
    /// </summary>
    public static Color Of(int hero) => Palette.Team(hero);
}
