// Stand-in for Unity (headless .NET build): not the engine. Render pipeline settings and volumes are plain holders.

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum MeshUpdateFlags
    {
        Default = 0,
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        /// The game renders with the universal pipeline: one asset with its default settings.
        public static RenderPipelineAsset currentRenderPipeline { get; } = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
    }

    public sealed class VolumeProfile : ScriptableObject
    {
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
        public int msaaSampleCount { get; set; } = 1;
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
    }

    public static class CameraExtensions
    {
        /// The camera's UniversalAdditionalCameraData, added on first use.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
