/*
 * Position, rotation, scale and size data for one placed decor item.
 */
namespace MySwarm.Presentation
{
    /// One decor placement.
    public struct DecorPlacement
    {
        public string Id;
        public float X, Y, Yaw, Scale;
        public float ScaleY, Z, Height, Radius;
    }
}
