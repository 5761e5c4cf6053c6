using System;
using System.Globalization;
using UnityEngine;

namespace MySwarm.App
{
    // Outillage de validation visuelle : sur « -capture image.png », prend une image puis quitte le jeu.
    public sealed class AutoCapture : MonoBehaviour
    {
        /// <summary>
        /// Default delay before the screenshot when no pick is awaited and -delai is absent or
        /// invalid, counted from this component's first update.
        /// </summary>
        private const float CaptureAt = 5f;

        private const float QuitDelay = 1.5f;

        private const float PickDelay = 0.6f;

        // Garde-fou : image prise et quitté au plus tard si quoi que ce soit bloque.
        private const float GiveUpAt = 40f;

        // Configuration du lancement, partagée avec le bootstrap.
        private static LaunchOptions _options;

        /// <summary>
        /// Static and set only by Launch(), so Launch() must run before Init() for Init to choose
        /// the pick delay.
        /// </summary>
        private static bool _waitPick;

        private float _captureAt = CaptureAt;

        private float _capturedAt;

        private string _path;

        private float _time;

        private bool _captured;

        // Chemin demandé par « -capture » ; null sans capture.
        public static string RequestedPath() => Argument("-capture");

        public static string Argument(string name)
        {
            var arguments = Environment.GetCommandLineArgs();
            // Stops one short of the end: a flag given as the last argument has no value and
            // yields null. Only the first occurrence counts.
            for (var index = 0; index < arguments.Length - 1; index++)
            {
                if (arguments[index] == name)
                {
                    return arguments[index + 1];
                }
            }

            return null;
        }

        // La configuration du lancement, lue une fois : le bootstrap la réutilise, donc capture
        // et lancement directs demeurent identiques.
        public static LaunchOptions Launch()
        {
            var options = new LaunchOptions
            {
                // -profil charge un fichier de profil précis.
                SavePath = Argument("-profil"),
                // Une capture automatique ne doit jamais écrire le profil du joueur.
                ReadOnly = true,
            };
            var screen = Argument("-ecran");
            if (screen != null)
            {
                options.Screen = screen;
            }

            options.Hero = Argument("-heros");

            // A missing, negative or non-numeric -graine leaves the default seed.
            if (uint.TryParse(Argument("-graine") ?? "", out var seed))
            {
                options.Seed = seed;
            }

            if (int.TryParse(Argument("-vague") ?? "", out var wave))
            {
                options.Wave = wave;
            }

            // Zero or negative values are ignored and do not make the capture wait for a pick.
            if (int.TryParse(Argument("-choix") ?? "", out var pick) && pick > 0)
            {
                options.Pick = pick;
                _waitPick = true;
            }

            _options = options;

            // -heberger ouvre la partie au réseau.
            var arguments = Environment.GetCommandLineArgs();
            // These two flags take no value, so every argument is scanned, the last one included.
            for (var index = 0; index < arguments.Length; index++)
            {
                if (arguments[index] == "-heberger")
                {
                    options.AutoHost = true;
                }
                else if (arguments[index] == "-reseau-local")
                {
                    // -reseau-local garde le réseau en boucle locale.
                    options.NetLoopback = true;
                }
            }

            return options;
        }

        public void Init(string path)
        {
            _path = path;

            // La validation visuelle se fait en silence.
            AudioListener.volume = 0f;

            // -delai fixe l'instant de la capture, en secondes.
            var delay = Argument("-delai");
            // Invariant culture so "1.5" parses the same on every system locale.
            var parsed = float.TryParse(
                delay, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds);
            // A missing, unparsable or non-positive -delai falls back to 0.6 s after a pick, else
            // 5 s.
            _captureAt = parsed && seconds > 0f ? seconds : _waitPick ? PickDelay : CaptureAt;
        }

        private void Update()
        {
            _time += Time.unscaledDeltaTime;

            if (!_captured && Due())
            {
                _captured = true;
                _capturedAt = _time;
                ScreenCapture.CaptureScreenshot(_path);
                Debug.Log($"Capture : {_path} | {FrameStats.Report()}");
            }

            // Quitting 1.5 s after the request leaves time for the file to be written. Past 40 s
            // the game quits even with no image taken.
            if ((_captured && _time >= _capturedAt + QuitDelay) || _time >= GiveUpAt)
            {
                Application.Quit();
            }
        }

        private bool Due()
        {
            if (_waitPick)
            {
                // A negative PickedAt means no pick yet. The delay runs from the pick in unscaled
                // time, not from this component's start.
                return _options.PickedAt >= 0f
                       && Time.unscaledTime >= _options.PickedAt + _captureAt;
            }

            return _time >= _captureAt;
        }
    }
}
