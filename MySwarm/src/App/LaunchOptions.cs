/*
 * Builds launch settings from the process command line: flag arguments set booleans, and value
 * options take the argument that follows their name. Arg rescans the whole argument list on each
 * call and returns the first match's next argument, or null if none.
 */
using System;

namespace MySwarm.App
{
    public sealed class LaunchOptions
    {
        public string SavePath;
        public bool ReadOnly;
        public uint Seed;
        public int Wave;
        public int Pick;
        public const float PickAfter = 2f;
        public bool NetLoopback;
        public bool AutoHost;
        public string FixedCode;
        public string AutoJoin;
        public int AutoStart;
        public bool BotPlay;
        public string Pseudo;
        public string Relay;
        public string Hero;
        public string Screen = "titre";
        public float PickedAt = -1f;

        public static LaunchOptions FromCommandLine(string defaultSave)
        {
            // Falls back to defaultSave when -sauvegarde is absent or is the last argument.
            var o = new LaunchOptions { SavePath = Arg("-sauvegarde") ?? defaultSave };
            var args = Environment.GetCommandLineArgs();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "-reseau-local") o.NetLoopback = true;
                else if (args[i] == "-heberger") o.AutoHost = true;
                else if (args[i] == "-bot") o.BotPlay = true;
            }
            o.FixedCode = Arg("-code");
            o.AutoJoin = Arg("-rejoindre");
            o.Pseudo = Arg("-pseudo");
            o.Relay = Arg("-relais");
            o.Hero = Arg("-heros");
            // A missing or non-numeric -lancer leaves AutoStart at 0.
            if (int.TryParse(Arg("-lancer") ?? "", out var start)) o.AutoStart = start;
            return o;
        }

        static string Arg(string name)
        {
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end, so a name given as the last argument, with no value
            // after it, counts as absent.
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            return null;
        }
    }
}
