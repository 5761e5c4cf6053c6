// Stand-in for the Unity player (headless .NET build), not the engine: what a person does and sees, through standard input and output.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Player
{
    /// <summary>
    /// Les lignes de l'entrée standard, lues sur un fil à part et jouées dans l'ordre sur la boucle
    /// d'images : wait S, key NAME, down NAME, up NAME, type TEXT, copy TEXT, mouse X Y, point TEXT,
    /// click, screen, quit. Une ligne inconnue est signalée et passée.
    /// </summary>
    sealed class Commands
    {
        /// The class the menus put on their focused item.
        const string FocusClass = "menu-item--focus";

        /// Rich-text tags (`<color=#FF8FCC>`, `</color>`) change how a text is drawn, not what it says.
        static readonly Regex Tags = new Regex("</?[a-z]+(=[^<>]*)?>");

        readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        /// The key or button `key` or `click` pressed on the last frame; it goes up on this one.
        string _tapped;
        int _frame;
        /// The next line waits for this frame and this time (seconds on the host's clock).
        int _resumeFrame;
        double _resumeAt;

        internal Commands()
        {
            new Thread(Read) { IsBackground = true }.Start();
        }

        void Read()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) _lines.Enqueue(line);
        }

        /// <summary>Au début de chaque image, avant la mise à jour des entrées : le relâché d'une
        /// frappe, puis les lignes, jusqu'à celle qui fait attendre.</summary>
        internal void Apply(double now)
        {
            _frame++;
            if (_tapped != null) Press(_tapped, false);
            _tapped = null;
            while (_frame >= _resumeFrame && now >= _resumeAt && _lines.TryDequeue(out var line))
                if (!Run(line, now)) Console.WriteLine("Ligne ignorée : " + line);
        }

        /// False for an unknown line or argument.
        bool Run(string line, double now)
        {
            int cut = line.IndexOf(' ');
            string verb = cut < 0 ? line : line.Substring(0, cut);
            string arg = cut < 0 ? "" : line.Substring(cut + 1);
            switch (verb)
            {
                case "":
                    return true;
                case "wait":
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) return false;
                    _resumeAt = now + seconds;
                    return true;
                case "key":
                    return Tap(arg);
                case "down":
                    return Press(arg, true);
                case "up":
                    return Press(arg, false);
                case "type":
                    InputSystem.QueueText(arg);
                    return true;
                case "copy":
                    // What a person copied elsewhere, for Ctrl+V.
                    GUIUtility.systemCopyBuffer = arg;
                    return true;
                case "mouse":
                    string[] xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (xy.Length != 2
                        || !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        || !float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
                    InputSystem.QueueMousePosition(new Vector2(x, y));
                    return true;
                case "point":
                    UIDocument.LayoutAll();
                    foreach (var (element, text, _) in Shown())
                    {
                        if (text != arg) continue;
                        // Panel units (1080 high, top-left origin) to screen pixels (bottom-left origin).
                        Vector2 centre = element.worldBound.center;
                        float scale = Screen.height / Panel.Height;
                        InputSystem.QueueMousePosition(new Vector2(centre.x * scale, Screen.height - centre.y * scale));
                        return true;
                    }
                    Console.WriteLine("Pas à l'écran : " + arg);
                    return true;
                case "click":
                    return Tap("leftButton");
                case "screen":
                    UIDocument.LayoutAll();
                    Console.WriteLine("----- écran -----");
                    foreach (var (_, text, focus) in Shown()) Console.WriteLine((focus ? "> " : "  ") + text);
                    Console.WriteLine("----- fin de l'écran -----");
                    return true;
                case "quit":
                    Application.Quit();
                    return true;
            }
            return false;
        }

        /// <summary>Appuie sur cette image, relâche sur la suivante ; la ligne d'après attend
        /// l'image encore suivante.</summary>
        bool Tap(string name)
        {
            if (!Press(name, true)) return false;
            _tapped = name;
            _resumeFrame = _frame + 2;
            return true;
        }

        /// A key by its control name, else a mouse button.
        static bool Press(string name, bool down) => InputSystem.QueueKey(name, down) || InputSystem.QueueMouseButton(name, down);

        /// <summary>Les textes montrés, dans l'ordre de l'arbre, sur les documents vivants du fond
        /// vers l'avant ; focus quand ils sont dans l'élément qui a le focus d'un menu.</summary>
        static IEnumerable<(TextElement element, string text, bool focus)> Shown()
        {
            foreach (var document in UIDocument.LiveDocuments())
                foreach (var shown in Shown(document.rootVisualElement, false))
                    yield return shown;
        }

        static IEnumerable<(TextElement element, string text, bool focus)> Shown(VisualElement e, bool focus)
        {
            if (!e.displayed || !e.visible) yield break;
            focus |= e.classes.Contains(FocusClass);
            if (e is TextElement element && !string.IsNullOrEmpty(element.text)) yield return (element, Tags.Replace(element.text, ""), focus);
            foreach (var child in e.children)
                foreach (var shown in Shown(child, focus))
                    yield return shown;
        }
    }
}
