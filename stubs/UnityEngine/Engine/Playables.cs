// Stand-in for Unity (headless .NET build): not the engine. Playable graphs are empty handles; nothing is evaluated.
namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        Manual = 3,
    }

    public interface IPlayable
    {
    }

    public interface IPlayableOutput
    {
    }

    /// <summary>Graphe d'animation : valide de Create à Destroy, sans effet.</summary>
    public struct PlayableGraph
    {
        /// A reference, so every copy of the graph sees Destroy.
        sealed class Handle
        {
            internal bool Valid = true;
        }

        Handle _handle;

        public static PlayableGraph Create(string name) => new PlayableGraph { _handle = new Handle() };

        public bool IsValid() => _handle != null && _handle.Valid;

        public void Destroy()
        {
            if (_handle != null) _handle.Valid = false;
        }

        public void Play()
        {
        }

        /// <summary>
        /// Nothing is advanced and no pose reaches the Animator, unlike Unity, which evaluates the
        /// graph and applies its outputs.
        /// </summary>
        public void Evaluate(float deltaTime)
        {
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
        }

        /// <summary>
        /// Always true, with the ports and playables unchecked; Unity returns false when the
        /// connection cannot be made.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable => true;
    }

    public static class PlayableExtensions
    {
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
        }

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable
        {
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value)
            where U : struct, IPlayableOutput
            where V : struct, IPlayable
        {
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable();
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable();
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationLayerMixerPlayable();

        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask)
        {
        }
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput();
    }
}
