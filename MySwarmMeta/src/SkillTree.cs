/*
 * Defines the skill tree as a fixed array of node records, built once in the static constructor,
 * which resolves each parent id to an index and sums the total cost and rank count. A profile's
 * Ranks array is indexed in step with All. Check and Buy gate each purchase on the rank cap, an
 * open parent and the shard balance. Repair clamps loaded ranks and refunds the whole tree when it
 * is inconsistent. Apply and Loadout turn ranks into the bonuses and per-run counters of a
 * simulation setup.
 */
using System;
using System.Collections.Generic;
using MySwarm.Sim;

namespace MySwarm.Meta
{
    /// <summary>
    /// The effect decides which case of Apply a node takes; UnlockCard shares Unlock's value.
    /// </summary>
    public enum NodeEffect : byte { Stat, Luck, Unlock, StartWeapon, DashCooldown,
                                    DashCharge, Revive, Reroll, Banish, FourthCard,
                                    UnlockCard = Unlock } // le nom de la bibliothèque
    public enum Branch : byte { Assaut, Rempart, Ingeniosite }
    /// <summary>
    /// Check returns the first failing condition in the order Maxed, Locked, TooExpensive; the
    /// aliases share these values.
    /// </summary>
    public enum BuyCheck : byte { Ok, Maxed, Locked, TooExpensive,
        Yes = Ok, Open = Ok,   // les noms des pages de l'arbre
        Complete = Maxed,
        NotEnough = TooExpensive }

    public sealed class NodeDef
    {
        public string Id, Name, Text;
        public Branch Branch;
        public int Column, Row;
        public string ParentId;            // null pour un nœud ouvert d'emblée
        /// <summary>
        /// Filled by the static constructor from ParentId. -1 means no parent, and a ParentId
        /// matching no node also gives -1, so such a node is open from the start.
        /// </summary>
        public int Parent = -1;
        public int[] Costs;                // un coût par rang ; la longueur du tableau = le nombre de rangs
        public NodeEffect Effect;
        public Stat Stat; public float Value; // pour Stat et Luck : l'effet de CHAQUE rang acheté
        public string Card;                // pour Unlock : l'id de la carte
        /// <summary>
        /// Set by Big and Card; false for nodes built by Small and Luck.
        /// </summary>
        public bool Key;
        /// <summary>
        /// Small and Luck nodes have 3, dash_vif has 3, bannissement has 2, and each card node has
        /// 1.
        /// </summary>
        public int MaxRank { get { return Costs.Length; } }
    }

    /// <summary>L'arbre de compétences : 24 nœuds sous forme de données pures.
    /// Les petits nœuds ont trois rangs à 10 / 20 / 40 ; les nœuds-clés coûtent
    /// de 60 à 150 par rang.</summary>
    public static class SkillTree
    {
        public static readonly NodeDef[] All;
        public static readonly string[] BranchNames = { "Assaut", "Rempart", "Ingéniosité" };
        public const int BranchCount = 3;
        /// <summary>
        /// Summed in the static constructor; Spent(FullRanks()) gives the same total as TotalCost.
        /// </summary>
        public static readonly int TotalCost, TotalRanks; // 2480 Éclats ; 47 rangs

        /// <summary>
        /// All nine Small and Luck nodes use this one array as their Costs, so writing to one
        /// node's Costs would change all nine. Static field initializers run before the static
        /// constructor body, so it is ready when Small and Luck are called.
        /// </summary>
        private static readonly int[] SmallCosts = { 10, 20, 40 };

        static SkillTree()
        {
            All = new[]
            {
                // ---------------------------------------- Assaut ----------------------------------------
                Small("force", "Force", "+3 % dégâts", Branch.Assaut, 0, 0, null, Stat.DamagePct, 0.03f),
                Small("rythme", "Rythme", "+2 % vitesse d'attaque", Branch.Assaut, 0, 1, "force", Stat.AttackSpeed, 0.02f),
                Big("depart_arme", "Départ armé", "La run commence par 1 arme au choix parmi 3",
                    Branch.Assaut, 1, 1, "force", NodeEffect.StartWeapon, 100),
                Small("oeil_vif", "Œil vif", "+2 % critique", Branch.Assaut, 0, 2, "rythme", Stat.Crit, 0.02f),
                Card("chakram", "Chakram", "Ajoute l'arme Chakram aux tirages", Branch.Assaut, 1, 2, "depart_arme", "arme_chakram", 80),
                Card("tempo", "Tempo", "Ajoute la carte Tempo aux tirages", Branch.Assaut, 0, 3, "oeil_vif", "tempo", 60),
                Card("verre_trempe", "Verre trempé", "Ajoute la carte Verre trempé aux tirages", Branch.Assaut, 1, 3, "chakram", "verre_trempe", 60),

                // ---------------------------------------- Rempart ---------------------------------------
                Small("endurance", "Endurance", "+10 PV", Branch.Rempart, 0, 0, null, Stat.Hp, 10),
                Small("cuirasse", "Cuirasse", "+3 armure", Branch.Rempart, 0, 1, "endurance", Stat.Armor, 3),
                Big("dash_vif", "Dash vif", "Recharge du dash -1 s", Branch.Rempart, 1, 1, "endurance",
                    NodeEffect.DashCooldown, 60, 90, 120),
                Small("recuperation", "Récupération", "+0,3 PV par seconde", Branch.Rempart, 0, 2, "cuirasse", Stat.Regen, 0.3f),
                Big("double_dash", "Double dash", "+1 charge de dash", Branch.Rempart, 1, 2, "dash_vif", NodeEffect.DashCharge, 150),
                Card("epines", "Aura d'épines", "Ajoute l'arme Aura d'épines aux tirages", Branch.Rempart, 0, 3, "recuperation", "arme_epines", 80),
                Card("second_souffle", "Second souffle", "Ajoute la carte Second souffle aux tirages", Branch.Rempart, 1, 3, "double_dash", "second_souffle", 60),
                Card("colosse", "Colosse", "Ajoute la carte Colosse aux tirages", Branch.Rempart, 0, 4, "epines", "colosse", 60),
                Big("seconde_chance", "Seconde chance", "Une fois par run : la mort rend 50 % des PV",
                    Branch.Rempart, 1, 4, "second_souffle", NodeEffect.Revive, 150),

                // ------------------------------------ Ingéniosité ---------------------------------------
                Small("savoir", "Savoir", "+4 % XP", Branch.Ingeniosite, 0, 0, null, Stat.XpPct, 0.04f),
                Small("attraction", "Attraction", "+10 % ramassage", Branch.Ingeniosite, 0, 1, "savoir", Stat.PickupPct, 0.1f),
                Big("relance", "Relance", "+1 relance de tirage par run", Branch.Ingeniosite, 1, 1, "savoir", NodeEffect.Reroll, 60, 90, 120),
                Luck("chance", "Chance", "+8 % de cartes Rares et mieux", Branch.Ingeniosite, 0, 2, "attraction", 0.08f),
                Big("bannissement", "Bannissement", "+1 carte à bannir par run", Branch.Ingeniosite, 1, 2, "relance", NodeEffect.Banish, 80, 120),
                Card("collecteur", "Collecteur", "Ajoute la carte Collecteur aux tirages", Branch.Ingeniosite, 0, 3, "chance", "collecteur", 60),
                Card("prisme", "Prisme", "Ajoute la carte Prisme aux tirages", Branch.Ingeniosite, 1, 3, "bannissement", "prisme", 100),
                Big("quatrieme_carte", "Quatrième carte", "4 cartes par tirage au lieu de 3",
                    Branch.Ingeniosite, 1, 4, "prisme", NodeEffect.FourthCard, 150),
            };
            for (int i = 0; i < All.Length; i++)
            {
                var n = All[i];
                // Ids are resolved only after All is complete, so a node may name a parent listed
                // after it.
                n.Parent = n.ParentId == null ? -1 : IndexOf(n.ParentId);
                // Example: dash_vif adds 60 + 90 + 120 = 270 to TotalCost and 3 to TotalRanks.
                foreach (int c in n.Costs) TotalCost += c;
                TotalRanks += n.Costs.Length;
            }
        }

        /// <summary>
        /// A three-rank node on SmallCosts; Apply adds Value once per rank to the stat's slot.
        /// </summary>
        private static NodeDef Small(string id, string name, string text, Branch branch, int column, int row,
                                     string parent, Stat stat, float value)
        {
            return new NodeDef { Id = id, Name = name, Text = text, Branch = branch, Column = column, Row = row,
                                 ParentId = parent, Costs = SmallCosts, Effect = NodeEffect.Stat, Stat = stat, Value = value };
        }

        /// <summary>
        /// Same costs as Small, but Apply adds Value per rank to config.Luck instead of a stat
        /// slot.
        /// </summary>
        private static NodeDef Luck(string id, string name, string text, Branch branch, int column, int row,
                                     string parent, float value)
        {
            return new NodeDef { Id = id, Name = name, Text = text, Branch = branch, Column = column, Row = row,
                                 ParentId = parent, Costs = SmallCosts, Effect = NodeEffect.Luck, Value = value };
        }

        /// <summary>
        /// A key node with one rank per cost given, e.g. 60, 90, 120 makes three ranks.
        /// </summary>
        private static NodeDef Big(string id, string name, string text, Branch branch, int column, int row,
                                   string parent, NodeEffect effect, params int[] costs)
        {
            return new NodeDef { Id = id, Name = name, Text = text, Branch = branch, Column = column, Row = row,
                                 ParentId = parent, Costs = costs, Effect = effect, Key = true };
        }

        /// <summary>
        /// A single-rank key node whose only effect is adding card to the setup's unlocks.
        /// </summary>
        private static NodeDef Card(string id, string name, string text, Branch branch, int column, int row,
                                    string parent, string card, int cost)
        {
            return new NodeDef { Id = id, Name = name, Text = text, Branch = branch, Column = column, Row = row,
                                 ParentId = parent, Costs = new[] { cost }, Effect = NodeEffect.Unlock, Card = card, Key = true };
        }

        public static int IndexOf(string id)
        {
            // Linear search; -1 for an unknown id.
            for (int i = 0; i < All.Length; i++) if (All[i].Id == id) return i;
            return -1;
        }

        public static int Spent(int[] ranks)
        {
            int total = 0;
            // ranks needs at least All.Length entries. A rank past a node's cap is counted only up
            // to the cap, and a negative rank adds nothing. Example: relance at rank 2 costs 60 +
            // 90 = 150.
            for (int i = 0; i < All.Length; i++) for (int r = 0; r < ranks[i] && r < All[i].Costs.Length; r++) total += All[i].Costs[r];
            return total;
        }

        /// <summary>Le coût du prochain rang d'un nœud, ou -1 s'il est déjà au plafond.</summary>
        public static int NextCost(Profile p, int node)
        {
            int r = p.Ranks[node];
            // Costs[r] is the price of going from rank r to r+1, e.g. a small node at rank 1 costs
            // 20 for its second rank.
            return r < All[node].MaxRank ? All[node].Costs[r] : -1;
        }

        /// <summary>Un nœud est ouvert s'il n'a pas de parent ou si son parent a au moins un rang.</summary>
        public static bool IsOpen(Profile p, int node)
        {
            int par = All[node].Parent;
            // Only the direct parent is checked; a grandparent's rank does not matter here.
            return par < 0 || p.Ranks[par] > 0;
        }

        public static BuyCheck Check(Profile p, int node)
        {
            // Tested first, so a full node reports Maxed, never Locked or TooExpensive.
            if (p.Ranks[node] >= All[node].MaxRank) return BuyCheck.Maxed;
            if (!IsOpen(p, node)) return BuyCheck.Locked;
            if (NextCost(p, node) > p.Shards) return BuyCheck.TooExpensive;
            return BuyCheck.Ok;
        }

        /// <summary>Achète un rang si les trois conditions de <see cref="Check"/> sont réunies.</summary>
        public static bool Buy(Profile p, int node)
        {
            // The range test runs before Check, which indexes Ranks and All with node. Only the
            // rank changes here; no shard count is written.
            if (node < 0 || node >= All.Length || Check(p, node) != BuyCheck.Ok) return false;
            p.Ranks[node]++;
            return true;
        }

        /// <summary>Rembourse tout : rend les Éclats dépensés.</summary>
        public static int Reset(Profile p)
        {
            // Spent is measured before the ranks are zeroed, so the return value is the full
            // refund.
            int spent = Spent(p.Ranks);
            for (int i = 0; i < All.Length; i++) p.Ranks[i] = 0;
            return spent;
        }

        /// <summary>Ramène les rangs dans les bornes, puis rembourse tout si l'arbre coûte plus
        /// que les Éclats gagnés ou tient un nœud fermé.</summary>
        public static void Repair(Profile p)
        {
            for (int i = 0; i < All.Length; i++)
            {
                // Clamping comes first so Spent and the open test work on in-range ranks.
                if (p.Ranks[i] < 0) p.Ranks[i] = 0;
                if (p.Ranks[i] > All[i].MaxRank) p.Ranks[i] = All[i].MaxRank;
            }
            // Example: a child at rank 1 whose parent is at 0 resets the whole tree, not only that
            // child.
            bool broken = Spent(p.Ranks) > p.ShardsEarned;
            for (int i = 0; i < All.Length && !broken; i++) broken = p.Ranks[i] > 0 && !IsOpen(p, i);
            if (broken) Reset(p);
        }

        // ------------------------------------------------------------------ combinaison

        /// <summary>Les réglages d'une run : le niveau du héros et l'arbre.</summary>
        public static SimConfig Loadout(Profile p, uint seed)
        {
            // The hero level comes from the XP of the hero the profile has chosen.
            var cfg = new SimConfig { Seed = seed, Kind = p.Hero, HeroLevel = p.HeroLevel(p.Hero) };
            Apply(p.Ranks, cfg);
            return cfg;
        }

        /// <summary>Reporte les rangs sur un jeu de réglages : StartBonus, chance, déblocages de cartes,
        /// compteurs de run.</summary>
        public static void Apply(int[] ranks, HeroSetup config)
        {
            // One slot per Stat value, so every Stat a node uses must be below 16. Example: force
            // at rank 2 adds 0.06 to the DamagePct slot.
            var bonus = new float[16];
            var unlocks = new List<string>();
            for (int i = 0; i < All.Length; i++)
            {
                int rank = ranks[i];
                if (rank <= 0) continue;
                var n = All[i];
                switch (n.Effect)
                {
                    case NodeEffect.Stat: bonus[(int)n.Stat] += n.Value * rank; break;
                    // Added to whatever Luck the setup already holds.
                    case NodeEffect.Luck: config.Luck += n.Value * rank; break;
                    case NodeEffect.Unlock: unlocks.Add(n.Card); break;
                    // StartWeapon and FourthCard set a flag whatever the rank.
                    case NodeEffect.StartWeapon: config.StartWeaponChoice = true; break;
                    // Rank 3 adds 180.
                    case NodeEffect.DashCooldown: config.DashCooldownCut += rank * 60; break; // -1 s par rang
                    case NodeEffect.DashCharge: config.DashExtraCharges += rank; break;
                    case NodeEffect.Revive: config.Revives += rank; break;
                    case NodeEffect.Reroll: config.Rerolls += rank; break;
                    case NodeEffect.Banish: config.Banishes += rank; break;
                    case NodeEffect.FourthCard: config.FourthCard = true; break;
                }
            }
            // StartBonus and Unlocks are replaced, while Luck and the counters are added to. The
            // counters equal the tree's totals only when the setup starts at zero.
            config.StartBonus = bonus;
            config.Unlocks = unlocks.ToArray();
        }

        /// <summary>Les rangs d'un arbre entièrement acheté.</summary>
        public static int[] FullRanks()
        {
            // Each node at its cap, so Spent of this array equals TotalCost.
            var ranks = new int[All.Length];
            for (int i = 0; i < All.Length; i++) ranks[i] = All[i].MaxRank;
            return ranks;
        }
    }
}
