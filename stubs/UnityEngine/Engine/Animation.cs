// Stand-in for Unity (headless .NET build): not the engine. Animator, clips and masks are plain holders; nothing is animated.
namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
    }

    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        /// Seconds; set by the host for its placeholder clips.
        public float length { get; internal set; }
    }

    public sealed class AvatarMask : Object
    {
        public int transformCount { get; set; }

        public void SetTransformPath(int index, string path)
        {
        }

        public void SetTransformActive(int index, bool value)
        {
        }
    }
}
