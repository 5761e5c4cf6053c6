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
        /// <summary>Le nom des menus pour l'écran titre.</summary>
        Menu = Title,
    }
}
