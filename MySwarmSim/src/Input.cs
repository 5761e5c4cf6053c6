using System;
using MySwarm.Core;

namespace MySwarm.Sim
{
    /// <summary>
    /// L'entrée d'un joueur pour un tick. The default value does nothing: no move, no button, no
    /// choice.
    /// </summary>
    public struct InputFrame
    {
        /// <summary>Direction du déplacement ; the world clamps it to length 1.</summary>
        public Vec2 Move;
        /// <summary>Point visé, en coordonnées du monde.</summary>
        public Vec2 AimPoint;
        public Buttons Pressed;
        /// <summary>Carte choisie, à partir de 1 ; 0 = aucune.</summary>
        public byte Pick;
        /// <summary>Carte bannie, à partir de 1 ; 0 = aucune.</summary>
        public byte Banish;
        public bool Reroll;
        public bool Revive;
        /// <summary>Le joueur quitte la partie pour de bon.</summary>
        public bool Left;
    }

    /// <summary>
    /// Boutons tenus. The wire keeps only the four low bits, so every button fits in them.
    /// </summary>
    [Flags]
    public enum Buttons : byte
    {
        Dash = 1 << 0,
        SpellA = 1 << 1,
        SpellE = 1 << 2,
        SpellR = 1 << 3,
        Nova = SpellA, Rebond = SpellE, Barriere = SpellR,
    }
}
