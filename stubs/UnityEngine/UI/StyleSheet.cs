// Stand-in for Unity (headless .NET build): not the engine. A .uss stylesheet read for its layout rules only.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Keeps the class rules of a .uss text for `display`, `position`, `flex-direction`, `width`,
    /// `height`, `left` and `top`. Selectors: one class, compound classes (`.a.b`), comma lists;
    /// any other selector and any other property is ignored.
    /// </summary>
    public class StyleSheet : ScriptableObject
    {
        internal sealed class Rule
        {
            internal string[] classes;
            internal int order;
            internal StyleEnum<DisplayStyle> display;
            internal StyleEnum<Position> position;
            internal StyleEnum<FlexDirection> flexDirection;
            internal StyleLength width, height, left, top;
        }

        /// Rules by their first class: an element only needs the lists of its own classes.
        readonly Dictionary<string, List<Rule>> _byClass = new Dictionary<string, List<Rule>>();
        int _count;

        internal static StyleSheet FromText(string uss)
        {
            var sheet = CreateInstance<StyleSheet>();
            sheet.Load(uss);
            return sheet;
        }

        void Load(string uss)
        {
            uss = StripComments(uss);
            int at = 0;
            while (true)
            {
                int open = uss.IndexOf('{', at);
                if (open < 0) return;
                int close = uss.IndexOf('}', open);
                if (close < 0) close = uss.Length;
                // Text after the last ';' before the brace: an @import line ends with one.
                string selectors = uss.Substring(at, open - at);
                selectors = selectors.Substring(selectors.LastIndexOf(';') + 1);
                string body = uss.Substring(open + 1, close - open - 1);
                at = Math.Min(close + 1, uss.Length);

                Rule parsed = null;
                foreach (string raw in selectors.Split(','))
                {
                    string[] classes = Classes(raw.Trim());
                    if (classes == null) continue;
                    parsed ??= Parse(body);
                    var rule = new Rule
                    {
                        classes = classes, order = _count++, display = parsed.display, position = parsed.position,
                        flexDirection = parsed.flexDirection, width = parsed.width, height = parsed.height,
                        left = parsed.left, top = parsed.top,
                    };
                    if (!_byClass.TryGetValue(classes[0], out var list)) _byClass[classes[0]] = list = new List<Rule>();
                    list.Add(rule);
                }
            }
        }

        static string StripComments(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            int at = 0;
            while (at < s.Length)
            {
                int start = s.IndexOf("/*", at, StringComparison.Ordinal);
                if (start < 0) start = s.Length;
                sb.Append(s, at, start - at);
                int end = start < s.Length ? s.IndexOf("*/", start + 2, StringComparison.Ordinal) : -1;
                at = end < 0 ? s.Length : end + 2;
            }
            return sb.ToString();
        }

        /// `.a` or `.a.b`; null for any other selector.
        static string[] Classes(string selector)
        {
            // Unity matches type, name and pseudo-class selectors and descendant or child
            // combinators, but here they drop the whole selector, so an element styled only
            // through one of them keeps its defaults.
            if (selector.Length < 2 || selector[0] != '.') return null;
            foreach (char c in selector)
                if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')) return null;
            string[] parts = selector.Substring(1).Split('.');
            foreach (string p in parts)
                if (p.Length == 0) return null;
            return parts;
        }

        static Rule Parse(string body)
        {
            var rule = new Rule();
            foreach (string declaration in body.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0) continue;
                string name = declaration.Substring(0, colon).Trim();
                string value = declaration.Substring(colon + 1).Trim();
                switch (name)
                {
                    case "display":
                        if (value == "none") rule.display = DisplayStyle.None;
                        else if (value == "flex") rule.display = DisplayStyle.Flex;
                        break;
                    case "position":
                        if (value == "absolute") rule.position = Position.Absolute;
                        else if (value == "relative") rule.position = Position.Relative;
                        break;
                    case "flex-direction":
                        // Values are matched by prefix, so row-reverse and column-reverse count
                        // here as plain row and column, unlike Unity, which lays the children out
                        // in reverse order.
                        if (value.StartsWith("row", StringComparison.Ordinal)) rule.flexDirection = FlexDirection.Row;
                        else if (value.StartsWith("column", StringComparison.Ordinal)) rule.flexDirection = FlexDirection.Column;
                        break;
                    case "width": rule.width = ParseLength(value, rule.width); break;
                    case "height": rule.height = ParseLength(value, rule.height); break;
                    case "left": rule.left = ParseLength(value, rule.left); break;
                    case "top": rule.top = ParseLength(value, rule.top); break;
                }
            }
            return rule;
        }

        /// `auto`, `12px`, `12`, `50%`; anything else (var(), other units) keeps `old`.
        static StyleLength ParseLength(string value, StyleLength old)
        {
            if (value == "auto") return new Length(0f, LengthUnit.Auto);
            var unit = LengthUnit.Pixel;
            if (value.EndsWith("px", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 2);
            else if (value.EndsWith("%", StringComparison.Ordinal))
            {
                value = value.Substring(0, value.Length - 1);
                unit = LengthUnit.Percent;
            }
            // A var() reference is not resolved here, so an earlier declaration of the same
            // property in the rule stays, or the property stays unset; Unity resolves var()
            // against custom properties.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? new Length(v, unit) : old;
        }

        /// Adds the rules matching `classes` to `matches`, keyed so that a sort puts them in
        /// cascade order: fewer classes first, then earlier sheets, then earlier rules.
        internal void Match(List<string> classes, int sheetIndex, List<KeyValuePair<long, Rule>> matches)
        {
            foreach (string c in classes)
            {
                if (!_byClass.TryGetValue(c, out var list)) continue;
                foreach (var rule in list)
                {
                    bool all = true;
                    for (int i = 1; i < rule.classes.Length && all; i++) all = classes.Contains(rule.classes[i]);
                    if (all)
                        matches.Add(new KeyValuePair<long, Rule>(((long)rule.classes.Length << 40) | ((long)sheetIndex << 24) | (long)rule.order, rule));
                }
            }
        }
    }

    /// <summary>The sheets added to one element; they apply to it and its descendants.</summary>
    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement _element;

        internal VisualElementStyleSheetSet(VisualElement element)
        {
            _element = element;
        }

        public void Add(StyleSheet styleSheet)
        {
            _element._sheets ??= new List<StyleSheet>();
            if (!_element._sheets.Contains(styleSheet)) _element._sheets.Add(styleSheet);
        }
    }
}
