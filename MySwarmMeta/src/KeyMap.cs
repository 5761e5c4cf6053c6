/*
 * Keeps the key bindings stored in Options.Keys, where each slot is indexed by KeyAction and a
 * null or empty entry means the path from Defaults. Assign checks a path, refuses reserved keys
 * and swaps any clashing binding so two actions never share a key, and Set stores only paths that
 * differ from the default. Repair resets every binding as soon as any effective path is invalid,
 * reserved or duplicated.
 */
using System;


namespace MySwarm.Meta;



public static class KeyMap
{
    public const string StatsKey = "<Keyboard>/c";

    public static readonly string[] Defaults = { "<Keyboard>/w", "<Keyboard>/s", "<Keyboard>/a",
                                                 "<Keyboard>/d", "<Keyboard>/space", "<Keyboard>/q",
                                                 "<Keyboard>/e", "<Keyboard>/r", "<Keyboard>/f" };

    public static readonly string[] Names = { "Haut", "Bas", "Gauche", "Droite",
                                              "Dash", "Tir perforant", "Grenade",
                                              "Surrégime", "Relever un allié" };

    
    static readonly string[] Reserved =
    {
        "<Keyboard>/escape", "<Keyboard>/enter", "<Keyboard>/numpadEnter",
        "<Keyboard>/tab", "<Keyboard>/f3", StatsKey, "<Mouse>/leftButton",
    };

    public static string PathOf(Options o, KeyAction action)
    {
        string p = o.Keys[(int)action];
        return string.IsNullOrEmpty(p) ? Defaults[(int)action] : p;
    }

    public static bool IsReserved(string path)
    {
        for (int i = 0; i < Reserved.Length; i++)
            if (Reserved[i] == path) return true;
        return false;
    }

    
    public static bool Assign(Options o, KeyAction action, string path)
    {
        // Null or empty is checked first because IsValid would call StartsWith on it.
        if (string.IsNullOrEmpty(path) || !IsValid(path) || IsReserved(path)) return false;
        string old = PathOf(o, action);
        if (old == path) return true;
        // Assigning W to Bas while Haut holds W gives Haut the old S of Bas, so no two actions end
        // up on one key.
        for (int i = 0; i < Defaults.Length; i++)
        {
            if (i != (int)action && PathOf(o, (KeyAction)i) == path)
                Set(o, i, old);
        }
        Set(o, (int)action, path);
        return true;
    }

    /// <summary>
    /// Storing null for a default path keeps IsDefault true after a key is set back to its default.
    /// </summary>
    static void Set(Options o, int action, string path) =>
        o.Keys[action] = path == Defaults[action] ? null : path;

    public static void Reset(Options o)
    {
        for (int i = 0; i < o.Keys.Length; i++) o.Keys[i] = null;
    }

    
    
    public static bool IsValid(string path)
    {
        // 11 and 8 are the lengths of the two prefixes; the rest must be 1 to 32 ASCII letters or
        // digits, so "<Keyboard>/space" passes and "<Keyboard>/" fails.
        int prefix = path.StartsWith("<Keyboard>/", StringComparison.Ordinal) ? 11
                   : path.StartsWith("<Mouse>/", StringComparison.Ordinal) ? 8 : -1;
        if (prefix < 0 || path.Length == prefix || path.Length > prefix + 32) return false;
        for (int i = prefix; i < path.Length; i++)
        {
            char c = path[i];
            if (c is (< 'a' or > 'z') and (< 'A' or > 'Z') and (< '0' or > '9')) return false;
        }
        return true;
    }

    
    public static void Repair(Options o)
    {
        for (int i = 0; i < Defaults.Length; i++)
        {
            string p = PathOf(o, (KeyAction)i);
            bool broken = !IsValid(p) || IsReserved(p);
            // Each slot is compared only with later ones, which still checks every pair once.
            for (int j = i + 1; j < Defaults.Length && !broken; j++) broken = p == PathOf(o, (KeyAction)j);
            if (broken) { Reset(o); return; }
        }
    }

    public static bool IsDefault(Options o)
    {
        for (int i = 0; i < o.Keys.Length; i++)
            if (!string.IsNullOrEmpty(o.Keys[i])) return false;
        return true;
    }
}
