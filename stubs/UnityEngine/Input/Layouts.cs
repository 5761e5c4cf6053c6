// Stand-in for Unity (headless .NET build): not the engine. Only here so `using UnityEngine.InputSystem.Layouts;` resolves.
namespace UnityEngine.InputSystem.Layouts
{
    /// <summary>No layout type is used by the scripts; the namespace just has to exist.</summary>
    internal static class Placeholder
    {
    }
}
