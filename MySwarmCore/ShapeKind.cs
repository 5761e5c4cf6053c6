namespace MySwarm.Core
{
    /// <summary>
    /// Kind of a <see cref="Shape"/>. The numeric value goes to the telegraph shader.
    /// </summary>
    public enum ShapeKind
    {
        Circle,
        Segment,
        Lane,
        Sector,
        Ring,
    }
}
