namespace MySwarm.Presentation
{
    /// <summary>
    /// Les motifs que la vue pose au sol, sous ses propres noms : each one is a mode of
    /// <see cref="FxDrawer"/>, picked by what the view draws with it.
    /// </summary>
    public static class EffectMotif
    {
        public const int Sigil = FxDrawer.Sigil, Reticle = FxDrawer.Reticle, Enso = FxDrawer.Enso;
        public const int Bloom = FxDrawer.IceBurst, Capstan = FxDrawer.Chakram, Ward = FxDrawer.Thorns;
        public const int Gesture = FxDrawer.BrushStroke, MonogramField = FxDrawer.InkSwirl;
        public const int Snare = FxDrawer.Web, Script = FxDrawer.Talisman;
        public const int Halo = FxDrawer.Astrolabe, Recital = FxDrawer.StarField;
        public const int Hearth = FxDrawer.Pulse, OnBeat = FxDrawer.SoundWave;
    }

    /// <summary>Les éclats et colonnes de la vue, each a mode of <see cref="FxDrawer"/>.</summary>
    public static class FxSprite
    {
        public const int Note = FxDrawer.Note, Needle = FxDrawer.Needle, Rune = FxDrawer.Paper;
        public const int RingSoft = FxDrawer.Ring, Column = FxDrawer.Funnel;
    }
}
