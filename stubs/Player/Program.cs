// Stand-in for the Unity player (headless .NET build), not the engine: loads the game's scene and runs its frames.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Player
{
    /// <summary>
    /// Ce que fait le lecteur Unity, et rien de plus : il charge la scène du jeu, puis joue les
    /// images jusqu'à Application.Quit. La ligne de commande reste au jeu, qui la lit lui-même.
    /// </summary>
    static class Program
    {
        /// Frames per second when Application.targetFrameRate is unset (or not positive).
        const int DefaultFrameRate = 60;

        static int Main()
        {
            var commands = new Commands();
            Scene.Load();

            // Time follows the real clock, from the end of the scene's loading.
            var clock = Stopwatch.StartNew();
            double last = 0.0;
            while (!Application.QuitRequested)
            {
                double start = clock.Elapsed.TotalSeconds;
                commands.Apply(start);
                InputSystem.Update();
                PlayerLoop.AdvanceTime((float)(start - last));
                last = start;
                PlayerLoop.RunUpdate();
                UIDocument.LayoutAll();
                PlayerLoop.RunLateUpdate();
                PlayerLoop.EndOfFrame();

                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : DefaultFrameRate;
                double rest = start + 1.0 / rate - clock.Elapsed.TotalSeconds;
                if (rest > 0.0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }

            // OnApplicationQuit, then OnDestroy everywhere.
            PlayerLoop.Shutdown();
            return 0;
        }
    }
}
