using System.Collections.Generic;
using System.Net.Sockets;
using MySwarm.Sim;

namespace MySwarm.Net
{
    /// What one player brings to a hosted game, stated at connection time. The
    /// host owns the hero and every rule; this is only each player's side of
    /// the bargain.
    public sealed class PlayerInfo
    {
        public string Name = "Joueur";
        public HeroKind Kind;
        public int HeroLevel = 1;
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public int[] Ranks = new int[0];
        public float ViewHalfWidth = 19.5f;
        public float ViewHalfHeight = 11f;
    }

    /// A slot as the arena sees it. One page, every frame, no events; read and
    /// advanced by the game thread alone, which is what keeps a player's hero
    /// from depending on when their packets happened to arrive.
    public sealed class Seat
    {
        public bool Present;
        public string Name = "";
        public int TreeRanks;
        public int[] Ranks = new int[0];
        public HeroKind Kind;
        public int HeroLevel = 1;
        /// -1 until this player's Greeting has been built into a hero.
        public int Hero = -1;
        public float ViewHalfWidth;
        public float ViewHalfHeight;
        /// Settled once the race is lost: the hero is already with the horde,
        /// so a dropped link must not leave an orphan to fight alone.
        public bool Left;
        /// <summary>
        /// Entrées reçues et pas encore appliquées, dans l'ordre. Not locked; by the type's rule,
        /// only the game thread touches a seat.
        /// </summary>
        internal readonly Queue<InputFrame> Inputs = new Queue<InputFrame>();
        /// <summary>Dernière entrée connue.</summary>
        internal InputFrame Last;
        internal bool Greeted;

        public int QueuedInputs { get { return Inputs.Count; } }

        /// <summary>
        /// Returns the seat to its initial values except the view sizes, which keep the last
        /// player's. Ranks gets a new array, so an array handed out earlier is left unchanged.
        /// </summary>
        internal void Clear()
        {
            Present = false;
            Name = "";
            TreeRanks = 0;
            Ranks = new int[0];
            Kind = default(HeroKind);
            HeroLevel = 1;
            Hero = -1;
            Left = false;
            Greeted = false;
            Inputs.Clear();
            Last = default(InputFrame);
        }
    }
}
