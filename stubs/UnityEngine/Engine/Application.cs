// Stand-in for Unity (headless .NET build): not the engine. Time, Application, Debug, PlayerPrefs and the clipboard.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>Horloge de l'image, avancée par PlayerLoop.AdvanceTime.</summary>
    public static class Time
    {
        /// The longest step deltaTime takes in one frame.
        internal const float maximumDeltaTime = 1f / 3f;

        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>L'application vue par les scripts : un lecteur (pas l'éditeur), en cours de jeu.</summary>
    public static class Application
    {
        static string _persistentDataPath;

        /// Set by Quit; the host stops its loop when it sees it.
        internal static bool QuitRequested;

        public static void Quit() => QuitRequested = true;

        public static bool isEditor => false;

        public static bool isPlaying => true;

        public static string version => "0.8";

        /// -1 leaves the rate to the platform.
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Dossier des données du joueur, comme un lecteur Linux :
        /// ~/.config/unity3d/MySwarm/MySwarm, créé au premier usage.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                {
                    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    _persistentDataPath = Path.Combine(home, ".config", "unity3d", "MySwarm", "MySwarm");
                    Directory.CreateDirectory(_persistentDataPath);
                }
                return _persistentDataPath;
            }
        }
    }

    /// <summary>Journal : chaque message sur la sortie standard.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write(message);

        public static void LogWarning(object message) => Write(message);

        public static void LogError(object message) => Write(message);

        internal static void LogException(Exception exception) => Write(exception);

        static void Write(object message) => Console.Out.WriteLine(message?.ToString() ?? "Null");
    }

    /// <summary>
    /// Préférences entières, gardées dans un fichier texte « clé=valeur » par ligne
    /// (PlayerPrefs.txt dans persistentDataPath), lu au premier accès et écrit par Save.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, int> _values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, int> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, int>();
                if (File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        // The value is an integer, so the last '=' separates it from the key.
                        int cut = line.LastIndexOf('=');
                        if (cut > 0 && int.TryParse(line.Substring(cut + 1), out var v)) _values[line.Substring(0, cut)] = v;
                    }
                }
                return _values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) ? v : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static void DeleteKey(string key) => Values.Remove(key);

        /// Writes the file; nothing to write when no key was ever read or set.
        public static void Save()
        {
            if (_values == null) return;
            var lines = new List<string>();
            foreach (var pair in _values) lines.Add(pair.Key + "=" + pair.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }

    public class GUIUtility
    {
        /// The clipboard: a plain string here.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class SystemInfo
    {
        public static bool supportsInstancing => true;
    }
}
