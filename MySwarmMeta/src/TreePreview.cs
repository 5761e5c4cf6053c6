using MySwarm.Core;
using MySwarm.Sim;

namespace MySwarm.Meta
{
    /// <summary>Le détail d'un nœud de l'arbre : un monde-témoin construit avec les rangs donnés.</summary>
    public static class TreePreview
    {
        /// <summary>Le panneau n'a que quatre lignes.</summary>
        public const int MaxLines = 4;

        /// <summary>
        /// Shared between calls, so Lines must not run twice at once.
        /// </summary>
        private static readonly StatSheet Before = new StatSheet(), After = new StatSheet();

        private static World Open(int[] ranks)
        {
            // A world with no spawning, built only to read the sheets the ranks produce.
            var config = new SimConfig { SpawnerEnabled = false };
            SkillTree.Apply(ranks, config);
            return new World(config, null);
        }

        /// <summary>La carte qu'un nœud débloque, s'il en débloque une : l'écran la montre directement.</summary>
        public static CardDef Card(int node)
        {
            NodeDef n = SkillTree.All[node];
            if (n.Effect != NodeEffect.Unlock) return null;
            int card = Cards.IndexOf(n.Card);
            return card < 0 ? null : Cards.All[card];
        }

        /// <summary>Ce que change un rang de ce nœud : les lignes de la carte qu'il débloque, ou
        /// l'écart sur la fiche du héros et de la run (au plafond, celui du dernier rang).</summary>
        public static int Lines(int[] ranks, int node, CardLine[] lines)
        {
            NodeDef n = SkillTree.All[node];
            if (n.Effect == NodeEffect.Unlock)
            {
                int card = Cards.IndexOf(n.Card);
                return card < 0 ? 0 : Open(ranks).CardLines(card, lines);
            }
            int rank = ranks[node];
            bool full = rank >= n.MaxRank;
            // A copy, so the caller's ranks stay unchanged.
            var target = (int[])ranks.Clone();
            // At the cap, the last rank is shown instead. For example, a small node at 3 compares
            // rank 2 with rank 3.
            target[node] = full ? rank - 1 : rank + 1;
            World before = Open(full ? target : ranks), after = Open(full ? ranks : target);
            int count = 0;
            before.FillHeroSheet(Before);
            after.FillHeroSheet(After);
            // count is passed along so run-sheet changes are added after hero-sheet ones.
            count = StatSheet.Changes(Before, After, lines, count);
            before.FillRunSheet(Before);
            after.FillRunSheet(After);
            count = StatSheet.Changes(Before, After, lines, count);
            if (count > MaxLines) count = MaxLines;
            // Au plafond, rien à acheter : la ligne ne montre pas d'avant.
            if (full) for (int i = 0; i < count; i++) { lines[i].Before = null; lines[i].Kind = LineKind.Sheet; }
            return count;
        }
    }
}
