namespace MySwarm.Presentation
{
    /// How a decor model's normals are set.
    public enum DecorNormals : byte
    {
        /// <summary>
        /// Byte-backed. Model is the zero value, so it is the default.
        /// </summary>
        Model,
        Radial,
        Up,
    }
}
