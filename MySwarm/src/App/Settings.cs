/*
 * Holds the Options object and pushes its values to the engine: frame rate, resolution, URP render
 * scale and quality, audio volumes and comfort settings. Each Step or Toggle method changes one
 * option and then calls the matching Apply, so the change shows at once, while ApplyAll pushes
 * every value. The Text properties format the current values for the menu. Cyclic choices wrap
 * through Wrap, and volumes and render scale clamp at their ends.
 */
using System;
using System.Collections.Generic;
using MySwarm.Meta;
using MySwarm.Presentation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MySwarm.App
{
    /// The options menu's settings. Values live in the options; apply functions make each immediate.
    public sealed class Settings
    {
        public readonly Options O;
        public int KeysVersion;
        public bool KeepWindow; // tests render at a chosen size
        public Settings(Options options) => O = options;

        /// One-time: old PlayerPrefs display keys carry over into the options and are deleted.
        public static void ImportLegacy(Options o)
        {
            var p = "display.";
            // With no vsync key there is nothing to import; when it exists, the other keys are
            // read with defaults.
            if (!PlayerPrefs.HasKey(p + "vsync")) return;
            o.VSync = PlayerPrefs.GetInt(p + "vsync", 1) != 0;
            o.FpsCap = Mathf.Max(0, PlayerPrefs.GetInt(p + "fpscap", 0));
            // Maps the stored mode back to its index in Modes; an unknown value gives -1, which
            // becomes 0, borderless full screen.
            var mode = System.Array.IndexOf(Modes, (FullScreenMode)PlayerPrefs.GetInt(p + "mode", (int)FullScreenMode.FullScreenWindow));
            o.ScreenMode = mode < 0 ? 0 : mode;
            o.Width = Mathf.Max(0, PlayerPrefs.GetInt(p + "width", 0));
            o.Height = Mathf.Max(0, PlayerPrefs.GetInt(p + "height", 0));
            foreach (var k in new[] { p + "vsync", p + "fpscap", p + "mode", p + "width", p + "height" })
                PlayerPrefs.DeleteKey(k);
            PlayerPrefs.Save();
        }

        public void ApplyAll()
        {
            ApplyFrameRate(); ApplyResolution(); ApplyRenderScale(); ApplyVolume();
            ApplyQuality(); ApplyComfort();
        }

        public void ApplyComfort()
        {
            Palette.Mode = O.Palette;
            Comfort.Flash = O.Flashes ? 1f : Comfort.SoftFlash;
            Comfort.DamageNumbers = O.DamageNumbers;
        }

        /// vSync off with a cap of 0 is uncapped.
        public void ApplyFrameRate()
        {
            QualitySettings.vSyncCount = O.VSync ? 1 : 0;
            // VSync off with cap 144 gives 144; cap 0 gives -1 (no cap); with VSync on it is -1
            // and vSyncCount governs.
            Application.targetFrameRate = !O.VSync && O.FpsCap > 0 ? O.FpsCap : -1;
        }

        public void ApplyResolution()
        {
            // Left alone in the editor and when KeepWindow is set.
            if (Application.isEditor || KeepWindow) return;
            var w = O.Width;
            var h = O.Height;
            // A width or height of 0 means no choice has been saved, so the screen's native
            // resolution is used.
            if (w <= 0 || h <= 0)
            {
                var native = Screen.currentResolution;
                w = native.width;
                h = native.height;
            }
            // The clamp keeps an out-of-range saved mode from indexing past Modes.
            Screen.SetResolution(w, h, Modes[Mathf.Clamp(O.ScreenMode, 0, Modes.Length - 1)]);
        }

        public void ApplyRenderScale()
        {
            if (Application.isEditor) return;
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                urp.renderScale = O.RenderScale / 100f;
        }

        /// Basse drops MSAA and shadows, the things that cost. Everything else still reads.
        static int _baseMsaa = -1;
        static float _baseShadows;
        public void ApplyQuality()
        {
            if (Application.isEditor) return;
            if (GraphicsSettings.currentRenderPipeline is not UniversalRenderPipelineAsset urp) return;
            // The asset's own values are captured on the first call, static so they are shared
            // across instances, so switching back to Haute restores them.
            if (_baseMsaa < 0) { _baseMsaa = urp.msaaSampleCount; _baseShadows = urp.shadowDistance; }
            var low = O.Quality == 1;
            urp.msaaSampleCount = low ? 1 : _baseMsaa;
            urp.shadowDistance = low ? 0f : _baseShadows;
        }

        public void ApplyVolume()
        {
            // Volumes are stored as steps, so 7 becomes 0.7.
            AudioPlayer.MasterVolume = O.Volume / 10f;
            AudioPlayer.EffectsVolume = O.Effects / 10f;
            MusicPlayer.MusicVolume = O.Music / 10f;
        }

        /// The supported sizes the current screen can show, low to high.
        public static List<Vector2Int> AvailableSizes()
        {
            var sizes = new List<Vector2Int>();
            var all = Screen.resolutions;
            for (var i = 0; i < all.Length; i++)
            {
                var s = new Vector2Int(all[i].width, all[i].height);
                // Heights under 600 are dropped, and sizes repeated across refresh rates are kept
                // once; the order follows Screen.resolutions.
                if (s.y >= 600 && !sizes.Contains(s)) sizes.Add(s);
            }
            return sizes;
        }

        /// <summary>
        /// A zero width or height shows the current screen size instead.
        /// </summary>
        public string ResolutionText => (O.Width > 0 ? O.Width : Screen.width) + " x " + (O.Height > 0 ? O.Height : Screen.height);
        public string ModeText => O.ScreenMode switch { 1 => "Plein écran exclusif", 2 => "Fenêtre", _ => "Plein écran fenêtré" };
        public string VSyncText => O.VSync ? "Activée" : "Coupée";
        public string FpsCapText => O.VSync ? "Suit l'écran" : O.FpsCap <= 0 ? "Sans limite" : O.FpsCap + " images/s";
        public string RenderScaleText => O.RenderScale + " %";
        public string VolumeText => O.Volume * 10 + " %";
        public string ShakeText => O.Shake ? "Activées" : "Coupées";
        public string EffectsText => O.Effects * 10 + " %";
        public string MusicText => O.Music * 10 + " %";
        public string FlashesText => O.Flashes ? "Activés" : "Adoucis";
        public string DamageNumbersText => O.DamageNumbers ? "Affichés" : "Masqués";
        public string PaletteText => O.Palette == 1 ? "Daltonisme" : "Standard";
        public string QualityText => O.Quality == 1 ? "Basse" : "Haute";

        /// <summary>
        /// Stepping cycles 60, 120, 144, 240, 0 and back to 60.
        /// </summary>
        public static readonly int[] FpsCaps = { 60, 120, 144, 240, 0 }; // 0 shows as sans limite
        static readonly FullScreenMode[] Modes = { FullScreenMode.FullScreenWindow, FullScreenMode.ExclusiveFullScreen, FullScreenMode.Windowed };

        public void StepResolution(int dir)
        {
            var sizes = AvailableSizes();
            if (sizes.Count == 0) return;
            // A size not in the list gives -1: stepping +1 lands on index 0, and stepping -1 gives
            // -2, which wraps to Count - 2.
            var current = sizes.IndexOf(new Vector2Int(O.Width > 0 ? O.Width : Screen.width, O.Height > 0 ? O.Height : Screen.height));
            var next = sizes[Wrap(current + dir, sizes.Count)];
            O.Width = next.x;
            O.Height = next.y;
            ApplyResolution();
        }
        public void StepMode(int dir) { O.ScreenMode = Wrap(O.ScreenMode + dir, Modes.Length); ApplyResolution(); }
        public void ToggleVSync() { O.VSync = !O.VSync; ApplyFrameRate(); }
        public void StepFpsCap(int dir)
        {
            var i = System.Array.IndexOf(FpsCaps, O.FpsCap);
            // A cap not found in FpsCaps is treated as index 0 before stepping.
            O.FpsCap = FpsCaps[Wrap((i < 0 ? 0 : i) + dir, FpsCaps.Length)];
            ApplyFrameRate();
        }
        public void StepRenderScale(int dir)
        {
            var scales = MySwarm.Meta.Options.RenderScales;
            var i = System.Array.IndexOf(scales, O.RenderScale);
            // Subtracts dir and clamps without wrapping, so stepping past either end stays on the
            // last scale.
            O.RenderScale = scales[Mathf.Clamp((i < 0 ? 0 : i) - dir, 0, scales.Length - 1)];
            ApplyRenderScale();
        }
        public void StepVolume(int dir) { O.Volume = Mathf.Clamp(O.Volume + dir, 0, Options.VolumeSteps); ApplyVolume(); }
        public void StepEffects(int dir) { O.Effects = Mathf.Clamp(O.Effects + dir, 0, Options.VolumeSteps); ApplyVolume(); }
        public void StepMusic(int dir) { O.Music = Mathf.Clamp(O.Music + dir, 0, Options.VolumeSteps); ApplyVolume(); }
        public void ToggleShake() => O.Shake = !O.Shake;
        public void ToggleFlashes() { O.Flashes = !O.Flashes; ApplyComfort(); }
        public void ToggleDamageNumbers() { O.DamageNumbers = !O.DamageNumbers; ApplyComfort(); }
        public void StepPalette(int dir) { O.Palette = Wrap(O.Palette + dir, Options.PaletteCount); ApplyComfort(); }
        public void StepQuality(int dir) { O.Quality = Wrap(O.Quality + dir, Options.QualityCount); ApplyQuality(); }

        /// <summary>
        /// Keeps the result in 0..count-1 even for negative input: Wrap(-1, 3) is 2 and Wrap(3, 3)
        /// is 0.
        /// </summary>
        static int Wrap(int i, int count) => ((i % count) + count) % count;
    }
}
