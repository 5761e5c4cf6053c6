namespace MySwarm.Presentation
{
    /// <summary>
    /// Le tracé des icônes, lu par <see cref="IconPath"/> : Ids and Paths run in parallel, one path
    /// per id. The art is not part of the sources, so both are empty and every icon stays blank.
    /// </summary>
    public static class IconArt
    {
        public static readonly string[] Ids = new string[0];
        public static readonly string[] Paths = new string[0];
    }
}
