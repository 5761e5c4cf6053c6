using MySwarm.Sim;

namespace MySwarm.Net
{
    public sealed partial class NetSession
    {
        /// <summary>L'entrée d'un invité pour ce pas : la suivante de sa file ; la file vide, la
        /// dernière connue, sans ses appuis d'un coup (boutons, choix, relance, bannissement) qu'un
        /// pas de plus rejouerait.</summary>
        InputFrame TakeInput(Seat seat)
        {
            if (seat.Inputs.Count > 0) return seat.Last = seat.Inputs.Dequeue();
            InputFrame held = seat.Last;
            held.Pressed = 0;
            held.Pick = 0;
            held.Banish = 0;
            held.Reroll = false;
            return held;
        }
    }
}
