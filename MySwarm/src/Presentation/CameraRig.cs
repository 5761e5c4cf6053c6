using UnityEngine;

namespace MySwarm.Presentation
{
    // The camera's mount: it looks down at Pitch degrees and sits Distance back from the target along
    // its own forward, so the target stays centred.
    public static class CameraRig
    {
        public const float FieldOfView = 30.0f;
        public const float Pitch = 55.0f;
        public const float Distance = 33.6f;

        public static void Place(Transform cam, Vector3 target)
        {
            cam.rotation = Quaternion.Euler(Pitch, 0.0f, 0.0f);
            // Forward is read after the rotation is set. At 55° the camera sits about 27.5 up and
            // 19.3 back.
            cam.position = target - cam.forward * Distance;
        }
    }
}
