/*
 * Animation rows for crowd units; Count gives the row total.
 */
namespace MySwarm.Presentation
{
    /// Crowd animation rows.
    public enum CrowdAnim
    {
        Move,
        Attack,
        Death,
        Idle,
        Jump,
        Stun,
        Count,
    }
}
