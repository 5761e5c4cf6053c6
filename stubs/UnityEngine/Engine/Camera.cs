// Stand-in for Unity (headless .NET build): not the engine. Camera projection maths; nothing is rendered.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        SolidColor = 2,
    }

    /// <summary>
    /// Caméra perspective : regarde le long de transform.forward, champ vertical fieldOfView, écran
    /// de Screen.width x Screen.height pixels (origine en bas à gauche). L'échelle du Transform est
    /// ignorée.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        /// The first enabled camera on an active GameObject tagged "MainCamera", or null.
        public static Camera main
        {
            get
            {
                foreach (var go in PlayerLoop.Live)
                {
                    if (go.tag != "MainCamera" || !go._activeInHierarchy) continue;
                    var camera = go.GetComponent<Camera>();
                    if (!(camera is null) && camera._enabled) return camera;
                }
                return null;
            }
        }

        float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float Aspect => (float)pixelWidth / pixelHeight;

        /// <summary>Rayon du monde qui part du plan proche et passe par le pixel (x, y) ; z est ignoré.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float nx = position.x / pixelWidth * 2f - 1f;
            float ny = position.y / pixelHeight * 2f - 1f;
            var local = new Vector3(nx * TanHalf * Aspect, ny * TanHalf, 1f);
            var t = transform;
            var direction = t.rotation * local;
            return new Ray(t.position + direction * nearClipPlane, direction);
        }

        /// <summary>Point du monde en coordonnées de vue : (0, 0) en bas à gauche, (1, 1) en haut à
        /// droite, z la distance devant la caméra en unités du monde.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float x = local.x / (local.z * TanHalf * Aspect);
            float y = local.y / (local.z * TanHalf);
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
        }

        /// Viewport point scaled to pixels.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }
}
