// Stand-in for Unity (headless .NET build): not the engine. A plain layout pass over one panel (no flexbox engine).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Rules, in panel units: display:none takes no space and hides its subtree (rects zeroed);
    /// children stack in a column unless flex-direction is row, where those without a width share
    /// what the others leave; relative elements shift by left/top (else -right/-bottom); absolute
    /// ones sit at left/top (or right/bottom) of the parent and fill it unless width/height say
    /// otherwise; a height not given is the sum (column) or max (row) of the in-flow children's,
    /// and a Label is one line high. Row children without a height stretch to the row's.
    /// </summary>
    internal static class Layout
    {
        /// <summary>What the stylesheet and inline style say for one element this pass.</summary>
        internal struct Computed
        {
            internal bool none;
            internal bool absolute;
            internal bool row;
            internal StyleLength width, height, left, top, right, bottom;
        }

        const float LineHeight = 30f;

        static readonly List<KeyValuePair<long, StyleSheet.Rule>> Matches = new List<KeyValuePair<long, StyleSheet.Rule>>();
        static readonly Comparison<KeyValuePair<long, StyleSheet.Rule>> ByKey = (a, b) => a.Key.CompareTo(b.Key);

        /// Lays out the tree under `root` in a panel of `width` x `height`, then sends
        /// GeometryChangedEvent to every element whose layout rect changed.
        internal static void Run(VisualElement root, float width, float height)
        {
            Resolve(root, null);
            if (root._computed.none) Zero(root);
            else PlaceAbsolute(root, width, height);
            var changed = new List<VisualElement>();
            Finish(root, 0f, 0f, 1f, 1f, true, changed);
            foreach (var e in changed)
            {
                var evt = new GeometryChangedEvent { oldRect = e._reported, newRect = e._layout };
                e._reported = e._layout;
                e.Send(evt);
            }
        }

        static void Resolve(VisualElement e, List<StyleSheet> sheets)
        {
            if (e._sheets != null)
            {
                var all = sheets == null ? new List<StyleSheet>() : new List<StyleSheet>(sheets);
                all.AddRange(e._sheets);
                sheets = all;
            }
            var c = new Computed();
            if (sheets != null && e.classes.Count > 0)
            {
                Matches.Clear();
                for (int i = 0; i < sheets.Count; i++) sheets[i].Match(e.classes, i, Matches);
                Matches.Sort(ByKey);
                foreach (var m in Matches)
                {
                    var r = m.Value;
                    if (r.display.set) c.none = r.display.value == DisplayStyle.None;
                    if (r.position.set) c.absolute = r.position.value == Position.Absolute;
                    if (r.flexDirection.set) c.row = r.flexDirection.value == FlexDirection.Row;
                    if (r.width.set) c.width = r.width;
                    if (r.height.set) c.height = r.height;
                    if (r.left.set) c.left = r.left;
                    if (r.top.set) c.top = r.top;
                }
            }
            var s = e.inline;
            if (s.display.set) c.none = s.display.value == DisplayStyle.None;
            if (s.position.set) c.absolute = s.position.value == Position.Absolute;
            if (s.width.set) c.width = s.width;
            if (s.height.set) c.height = s.height;
            if (s.left.set) c.left = s.left;
            if (s.top.set) c.top = s.top;
            if (s.right.set) c.right = s.right;
            if (s.bottom.set) c.bottom = s.bottom;
            e._computed = c;
            // A hidden subtree is zeroed without being resolved.
            if (c.none) return;
            foreach (var child in e.children) Resolve(child, sheets);
        }

        static bool InFlow(VisualElement e) => !e._computed.none && !e._computed.absolute;

        /// Places `e` at (x, y) with width `w` and height `h` (NaN: from its content), then its children.
        static void Place(VisualElement e, float x, float y, float w, float h)
        {
            var kids = e.children;
            float extent = 0f;
            if (e._computed.row)
            {
                float taken = 0f;
                int free = 0;
                foreach (var k in kids)
                {
                    if (!InFlow(k)) continue;
                    float kw = k._computed.width.Resolve(w);
                    if (float.IsNaN(kw)) free++;
                    else taken += kw;
                }
                float share = free > 0 ? Math.Max(0f, w - taken) / free : 0f;
                float cursor = 0f;
                foreach (var k in kids)
                {
                    if (!InFlow(k)) continue;
                    float kw = k._computed.width.Resolve(w);
                    if (float.IsNaN(kw)) kw = share;
                    Place(k, cursor + ShiftX(k, w), ShiftY(k, h), kw, k._computed.height.Resolve(h));
                    cursor += kw;
                    extent = Math.Max(extent, k._layout.height);
                }
                if (float.IsNaN(h)) h = Content(e, extent);
                foreach (var k in kids)
                    if (InFlow(k) && float.IsNaN(k._computed.height.Resolve(h)) && k._layout.height != h)
                        Place(k, k._layout.x, k._layout.y, k._layout.width, h);
            }
            else
            {
                float cursor = 0f;
                foreach (var k in kids)
                {
                    if (!InFlow(k)) continue;
                    float kw = k._computed.width.Resolve(w);
                    if (float.IsNaN(kw)) kw = w;
                    Place(k, ShiftX(k, w), cursor + ShiftY(k, h), kw, k._computed.height.Resolve(h));
                    cursor += k._layout.height;
                }
                extent = cursor;
                if (float.IsNaN(h)) h = Content(e, extent);
            }
            e._layout = new Rect(x, y, w, h);
            foreach (var k in kids)
            {
                if (k._computed.none) Zero(k);
                else if (k._computed.absolute) PlaceAbsolute(k, w, h);
            }
        }

        /// A Label is one line high: 30 units, or 1.25 times an inline font size in pixels.
        static float Content(VisualElement e, float extent)
        {
            if (!(e is TextElement)) return extent;
            var size = e.inline.fontSize;
            float line = size.set && size.value.unit == LengthUnit.Pixel ? size.value.value * 1.25f : LineHeight;
            return Math.Max(extent, line);
        }

        static void PlaceAbsolute(VisualElement e, float pw, float ph)
        {
            var c = e._computed;
            float l = c.left.Resolve(pw), t = c.top.Resolve(ph), r = c.right.Resolve(pw), b = c.bottom.Resolve(ph);
            float w = c.width.Resolve(pw);
            if (float.IsNaN(w)) w = Math.Max(0f, pw - Or0(l) - Or0(r));
            float h = c.height.Resolve(ph);
            if (float.IsNaN(h)) h = Math.Max(0f, ph - Or0(t) - Or0(b));
            float x = !float.IsNaN(l) ? l : !float.IsNaN(r) ? pw - r - w : 0f;
            float y = !float.IsNaN(t) ? t : !float.IsNaN(b) ? ph - b - h : 0f;
            Place(e, x, y, w, h);
        }

        static float Or0(float v) => float.IsNaN(v) ? 0f : v;

        static float ShiftX(VisualElement e, float pw)
        {
            float l = e._computed.left.Resolve(pw), r = e._computed.right.Resolve(pw);
            return !float.IsNaN(l) ? l : !float.IsNaN(r) ? -r : 0f;
        }

        static float ShiftY(VisualElement e, float ph)
        {
            float t = e._computed.top.Resolve(ph), b = e._computed.bottom.Resolve(ph);
            return !float.IsNaN(t) ? t : !float.IsNaN(b) ? -b : 0f;
        }

        static void Zero(VisualElement e)
        {
            e._layout = new Rect(0f, 0f, 0f, 0f);
            foreach (var k in e.children) Zero(k);
        }

        /// World placement (layout, then translate and scale about the transform origin, centre
        /// by default), the displayed flag, and the elements whose rect changed.
        static void Finish(VisualElement e, float px, float py, float psx, float psy, bool shown, List<VisualElement> changed)
        {
            shown = shown && !e._computed.none;
            e.displayed = shown;
            var r = e._layout;
            var s = e.inline;
            float tx = 0f, ty = 0f, sx = 1f, sy = 1f, ox = r.width * 0.5f, oy = r.height * 0.5f;
            if (s.translate.set)
            {
                tx = s.translate.value.x.Resolve(r.width);
                ty = s.translate.value.y.Resolve(r.height);
            }
            if (s.scale.set)
            {
                sx = s.scale.value.value.x;
                sy = s.scale.value.value.y;
            }
            if (s.transformOrigin.set)
            {
                ox = s.transformOrigin.value.x.Resolve(r.width);
                oy = s.transformOrigin.value.y.Resolve(r.height);
            }
            e._worldX = px + psx * (r.x + tx + ox - ox * sx);
            e._worldY = py + psy * (r.y + ty + oy - oy * sy);
            e._scaleX = psx * sx;
            e._scaleY = psy * sy;
            var old = e._reported;
            if (old.x != r.x || old.y != r.y || old.width != r.width || old.height != r.height) changed.Add(e);
            foreach (var k in e.children) Finish(k, e._worldX, e._worldY, e._scaleX, e._scaleY, shown, changed);
        }
    }
}
