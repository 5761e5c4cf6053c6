namespace MySwarm.Sim
{
    /// <summary>
    /// Réglages d'un héros : ce qu'il sait dès le départ.
    /// </summary>
    public class HeroSetup
    {
        /// <summary>
        /// SimConfig derives from this class, so its own fields set up the central hero and Allies
        /// hold the others.
        /// </summary>
        public HeroKind Kind;

        /// <summary>Objets d'équipement débloqués d'entrée.</summary>
        public string[] Unlocks;

        /// Déblocage complet en plus de la liste.
        public bool UnlockAll;

        /// Bonus de départ et chance.
        public float[] StartBonus;
        public float Luck;

        /// Jetons de relance et de bannissement, quatrième carte.
        public int Rerolls;
        public int Banishes;
        public bool FourthCard;

        /// Choix de l'arme au départ.
        public bool StartWeaponChoice;

        /// Jetons de résurrection.
        public int Revives;

        /// Réduction de la recharge de l'esquive.
        public int DashCooldownCut;

        /// Charges supplémentaires de l'esquive.
        public int DashExtraCharges;

        /// Cartes données au départ, dans l'ordre du joueur.
        public string[] StartCards;

        /// Niveau de départ du héros. 1 : aucun gain.
        public int HeroLevel = 1;
    }

    /// <summary>
    /// Réglages de partie fixés à la construction.
    /// </summary>
    public sealed class SimConfig : HeroSetup
    {
        /// <summary>
        /// Compagnons du héros central. <c>null</c> : le héros seul.
        /// </summary>
        public HeroSetup[] Allies;

        /// <summary>Ne tire pas.</summary>
        public bool HoldFire;

        /// <summary>Partie de démonstration.</summary>
        public bool Demo;

        /// <summary>Héros joués, compagnons compris.</summary>
        public int TeamSize =>
            1 + (Allies != null ? Allies.Length : 0);

        /// <summary>Graine du tirage.</summary>
        public uint Seed = 1;

        /// <summary>
        /// 60 is the half-size MapLayout was placed for, so the default decor scale is 1. The
        /// default view, 39 × 22 m, covers part of the 120 m arena.
        /// </summary>
        public float ArenaHalfSize = 60f;

        /// <summary>Moitié de la vue en largeur.</summary>
        public float ViewHalfWidth = 19.5f;

        /// <summary>Moitié de la vue en hauteur.</summary>
        public float ViewHalfHeight = 11f;

        /// <summary>Première vague.</summary>
        public int StartWave = 1;

        /// <summary>Marge d'apparition des ennemis.</summary>
        public float SpawnMargin = 3f;

        public bool SpawnerEnabled = true;

        /// <summary>Décor de la carte.</summary>
        public bool Decor = true;

        /// <summary>Plafond d'ennemis en vie.</summary>
        public int MaxAliveEnemies = 400;
    }
}
