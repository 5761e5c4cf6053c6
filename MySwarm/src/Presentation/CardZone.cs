namespace MySwarm.Presentation
{
    /// What part of the card screen the pointer is on.
    public enum CardZone : byte
    {
        /// <summary>
        /// The zero value, so a default CardZone means no zone.
        /// </summary>
        None,
        Card,
        Banish,
        Reroll,
    }
}
