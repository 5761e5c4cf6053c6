namespace MySwarm.App
{
    public enum GamePhase : byte
    {
        /// <summary>
        /// The zero value, so an unset phase reads as Title.
        /// </summary>
        Title,
        Run,
        Summary,
    }
}
