/*
 * Once Init has given it a GameLoop, logs the loop's network state every 5 seconds, captures up to
 * four screenshots at fixed times, and quits after the set duration. Init must run before the
 * first Update, since Update reads _loop and writes files into the folder Init creates. Init also
 * mutes audio and sets the target frame rate to 60, and Describe builds each log line from the
 * session and world, or from matchmaking when there is no session.
 */
using System.IO;
using MySwarm.Net;
using MySwarm.Sim;
using UnityEngine;

namespace MySwarm.App
{
    /// Status logs and screenshots sampled over a network run — one script for the lobby and the game alike.
    public sealed class NetProbe : MonoBehaviour
    {
        /// <summary>
        /// Seconds after start; each entry gives one shot, saved as name-index.png.
        /// </summary>
        static readonly float[] ShotTimes = { 14f, 32f, 55f, 80f };
        GameLoop _loop;
        string _folder;
        float _duration;
        float _time, _nextLog;
        int _shots;

        public void Init(GameLoop loop, string folder, float duration)
        {
            _loop = loop;
            _folder = folder;
            // A zero or negative duration becomes 90 seconds.
            _duration = duration > 0f ? duration : 90f;
            AudioListener.volume = 0f;
            Application.targetFrameRate = 60;
            Directory.CreateDirectory(folder);
        }

        void Update()
        {
            // Unscaled time keeps the schedule running even when the game's time scale is changed
            // or paused.
            _time += Time.unscaledDeltaTime;
            if (_time >= _nextLog)
            {
                // _nextLog starts at 0, so the first log comes on the first Update.
                _nextLog = _time + 5f;
                Debug.Log("[Réseau] " + _loop.PlayerName + " " + Describe());
            }
            // At most one shot per frame, even if a frame hitch passes several scheduled times at
            // once.
            if (_shots < ShotTimes.Length && _time >= ShotTimes[_shots])
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(_folder, _loop.PlayerName + "-" + _shots + ".png"));
                _shots++;
            }
            if (_time >= _duration)
            {
                Debug.Log("[Réseau] " + _loop.PlayerName + " fin du contrôle : " + Describe());
                Application.Quit();
            }
        }

        string Describe()
        {
            var session = _loop.Session;
            var world = _loop.World;
            var phase = _loop.Phase + (_loop.IsNetRun ? " (run à plusieurs)" : "");
            // Without a session only the matchmaking state and the notices are reported; the world
            // is not read.
            if (session == null)
            {
                var matching = _loop.Matching != null ? _loop.Matching.State.ToString() : "aucune";
                return "écran " + phase + ", pas de session, recherche " + matching
                    + ", avis « " + _loop.NetNotice + " », fin « " + _loop.NetEnd + " »";
            }
            int standing = 0;
            // Counts the team members currently active, shown as standing/total.
            for (var i = 0; i < world.TeamSize; i++) if (world.Team[i].Active) standing++;
            return "écran " + phase + ", phase " + session.Phase
                + ", joueurs " + session.Players + ", hôte " + session.IsHost + ", run " + session.RunNumber
                + ", pas " + session.Applied + ", tampon " + session.Buffered
                + ", bloqué " + session.Stalled + ", resyncs " + session.Resyncs
                + ", tick " + world.Tick + ", vague " + world.Wave + ", debout " + standing + "/" + world.TeamSize
                + ", niveau " + world.Player.Level + ", éliminés " + world.Kills;
        }
    }
}
