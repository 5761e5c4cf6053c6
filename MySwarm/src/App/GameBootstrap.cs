/*
 * Builds the game scene in Awake: a warm directional light, a perspective camera whose sky color
 * also feeds the fog, an optional global post-processing volume, then the GameLoop and the view,
 * HUD, audio and menu components bound to it. The execution order of -100 runs this Awake before
 * scripts with the default order. Launch options come from the command line only when -capture is
 * given; otherwise GameLoop receives null. The automatic capture and the network probe are never
 * added together.
 */
using MySwarm.Presentation;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MySwarm.App
{
    // Compose la scène du jeu au lancement : simulation et modules de présentation.
    [DefaultExecutionOrder(-100)]
    public sealed class GameBootstrap : MonoBehaviour
    {
        public VisualAssets Visuals;

        private void Awake()
        {
            // Lumière directionnelle : en URP elle projette les ombres.
            var sun = new GameObject("Soleil");
            var light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1f;
            light.color = new Color(1f, 0.95f, 0.86f);
            light.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(52f, -35f, 0f);

            // Caméra perspective.
            var cameraObject = new GameObject("Camera") { tag = "MainCamera" };
            var camera = cameraObject.AddComponent<Camera>();
            camera.fieldOfView = CameraRig.FieldOfView;
            camera.nearClipPlane = 1f;
            camera.farClipPlane = 200f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            var sky = new Color(0.76f, 0.84f, 0.95f);
            camera.backgroundColor = sky;

            // Brouillard linéaire dont la fin rejoint la couleur du fond : le bord de
            // la zone se fond dans l'air au lieu d'être coupé net.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = sky;
            // Fog is fully sky-colored at 150, short of the 200 far clip plane, so distant ground
            // fades out before it is clipped.
            RenderSettings.fogStartDistance = 58f;
            RenderSettings.fogEndDistance = 150f;

            cameraObject.AddComponent<AudioListener>();
            CameraRig.Place(camera.transform, Vector3.zero);

            // Le post-traitement URP s'active par caméra ; le profil décide du reste.
            var extra = camera.GetUniversalAdditionalCameraData();
            extra.renderPostProcessing = true;
            // Without a profile in VisualAssets, the camera still has post-processing enabled but
            // no volume is created here.
            if (Visuals.PostProcess != null)
            {
                var postObject = new GameObject("PostTraitement");
                var volume = postObject.AddComponent<UnityEngine.Rendering.Volume>();
                volume.isGlobal = true;
                volume.sharedProfile = Visuals.PostProcess;
            }

            var requestedCapture = AutoCapture.RequestedPath();
            var loop = gameObject.AddComponent<GameLoop>();
            // AutoCapture.Launch also stores the options and the pick-wait flag in AutoCapture's
            // static fields, so it has to run before AutoCapture.Init below, which reads that flag
            // to choose its delay.
            loop.Init(camera, requestedCapture != null ? AutoCapture.Launch() : null);
            gameObject.AddComponent<WorldView>().Init(loop, camera, Visuals);
            var hud = gameObject.AddComponent<Hud>();
            hud.Init(loop, camera, Visuals);

            var sounds = gameObject.AddComponent<AudioPlayer>();
            sounds.Init(Visuals.Audio);
            // The HUD gets the sound player only after its Init, because the player is created
            // after the HUD.
            hud.Sounds = sounds;
            gameObject.AddComponent<MySwarm.Presentation.WorldAudio>().Init(loop, sounds);
            gameObject.AddComponent<MusicPlayer>().Init(loop, Visuals.Music);
            gameObject.AddComponent<Menus>().Init(loop, Visuals, sounds);

            // Added in every run so frame timing starts with the first frames; the capture report
            // reads these statistics.
            gameObject.AddComponent<FrameStats>();
            if (requestedCapture != null)
            {
                gameObject.AddComponent<AutoCapture>().Init(requestedCapture);
            }

            // -controle-reseau lance une sonde réseau, hors capture ; -duree fixe sa patience.
            var controlClient = AutoCapture.Argument("-controle-reseau");
            // The probe is skipped when a capture is requested, even if -controle-reseau is
            // present.
            if (controlClient != null && requestedCapture == null)
            {
                var patienceParametre = AutoCapture.Argument("-duree");
                // If -duree is missing or not a number, TryParse leaves patience at 0 and that
                // value is passed to NetProbe as is.
                float.TryParse(
                    patienceParametre,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var patience);
                gameObject.AddComponent<NetProbe>().Init(loop, controlClient, patience);
            }
        }
    }
}
