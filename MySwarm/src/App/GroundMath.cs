using MySwarm.Core;
using UnityEngine;

namespace MySwarm.App
{
    /// Screen-ray vs ground-plane intersection: the aim point is where the view ray meets
    /// the plane y = height.
    public static class GroundMath
    {
        /// Height of the aim plane.
        public const float AimHeight = 0.8f;

        /// <summary>
        /// Fails with ground zero unless the ray points down by more than 1e-5, which also avoids a
        /// near-zero divide. Example: origin y 10, direction y -0.5, height 0.8 gives t = 18.4.
        /// </summary>
        public static bool ScreenToGround(Camera cam, Vector2 screenPoint, out Vec2 ground, float height = 0f)
        {
            var ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
            if (ray.direction.y > -1e-5f) { ground = Vec2.Zero; return false; }
            var t = (height - ray.origin.y) / ray.direction.y;
            var hit = ray.origin + ray.direction * t;
            ground = new Vec2(hit.x, hit.z);
            return true;
        }

        /// <summary>
        /// The 2D Y axis becomes world Z; world Y is the height.
        /// </summary>
        public static Vector3 ToWorld(Vec2 v, float height = 0f) => new Vector3(v.X, height, v.Y);
        public static Vector3 ToWorld(float x, float y, float height = 0f) => new Vector3(x, height, y);
    }
}
