/*
 * Lays out the skill tree sheet and draws its connectors. TreeLayout turns each node of
 * SkillTree.All into a box in reference pixels, centred for any reference width. TreeLines reuses
 * those boxes to stroke a line from each parent to its child, coloured by whether the parent has
 * ranks. Set must supply the width and rank array first, because Draw does nothing while the ranks
 * are null.
 */
using MySwarm.App;
using MySwarm.Meta;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    /// <summary>Skill tree sheet in reference pixels: 1310 wide, two
    /// branches 450 apart, five rows of nodes from Top, with the detail
    /// panel below.</summary>
    public static class TreeLayout
    {
        public const float NodeWidth = 196f;
        public const float NodeHeight = 86f;
        public const float ColumnGap = 18f;
        public const float RowPitch = 104f;
        public const float BranchWidth = 410f;
        public const float BranchGap = 40f;
        public const float TotalWidth = 1310f;
        public const float HeaderTop = 178f;
        public const float Top = 236f;
        public const int Rows = 5;
        /// <summary>
        /// Bottom is the lower edge of the last row: 236 + 4 × 104 + 86 = 738, which leaves 14
        /// pixels above DetailTop.
        /// </summary>
        public const float Bottom = Top + (Rows - 1) * RowPitch + NodeHeight;
        public const float DetailTop = 752f;
        public const float DetailHeight = 204f;
        public const float PreviewWidth = 600f;

        public static float BranchLeft(int branch, float refWidth)
        {
            // Centres the sheet in the reference width and steps 450 per branch; with refWidth
            // 1920 the margin is (1920 − 1310) / 2 = 305, so branch 0 starts at 305 and branch 1
            // at 755.
            return (refWidth - TotalWidth) * 0.5f + branch * (BranchWidth + BranchGap);
        }

        /// <summary>Node box in reference space; a root node sits centred
        /// between its branch's two columns.</summary>
        public static Rect NodeRect(int node, float refWidth)
        {
            NodeDef def = SkillTree.All[node];
            float left = BranchLeft((int)def.Branch, refWidth);
            // The column pitch is 196 + 18 = 214, so a root moves 107 right, which centres its box
            // on left + 205, the middle of the 410-wide branch.
            float x = def.Parent < 0
                ? left + (NodeWidth + ColumnGap) * 0.5f
                : left + def.Column * (NodeWidth + ColumnGap);
            return new Rect(x, Top + def.Row * RowPitch, NodeWidth, NodeHeight);
        }
    }

    public sealed partial class Menus : MonoBehaviour
    {
        sealed partial class TreeLines : VisualElement
        {
            public void Set(float refWidth, int[] ranks)
            {
                _refWidth = refWidth;
                _ranks = ranks;
                // The array is stored, not copied, so later changes to it are seen by the next
                // Draw.
                MarkDirtyRepaint();
            }

            void Draw(MeshGenerationContext context)
            {
                if (_ranks == null) return;

                Painter2D p = context.painter2D;
                p.lineWidth = 3f;
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;

                // Pass 0 strokes edges whose parent has no ranks and pass 1 those whose parent has
                // some, so lit connectors are painted over dim ones where paths overlap.
                for (int draw = 0; draw < 2; draw++)
                {
                    for (int node = 0; node < SkillTree.All.Length; node++)
                    {
                        NodeDef def = SkillTree.All[node];
                        if (def.Parent < 0) continue;

                        // _ranks is indexed by parent node index, so it needs an entry for every
                        // node that is some node's parent.
                        bool unlocked = _ranks[def.Parent] > 0;
                        if (unlocked != (draw == 1)) continue;

                        Rect parent = TreeLayout.NodeRect(def.Parent, _refWidth);
                        Rect child = TreeLayout.NodeRect(node, _refWidth);
                        Vector2 from = new Vector2(parent.center.x, parent.yMax);
                        Vector2 to = new Vector2(child.center.x, child.yMin);

                        // An edge between offset nodes leaves its parent
                        // shifted a quarter node width toward the child.
                        if (Mathf.Abs(from.x - to.x) > 1f)
                            from.x += Mathf.Sign(to.x - from.x) * TreeLayout.NodeWidth * 0.25f;

                        // The path drops from the parent's bottom centre to the halfway height,
                        // runs across, then drops into the child's top centre. For a root centred
                        // at left + 205 feeding a column-0 child centred at left + 98, the start
                        // moves to 205 − 49 = 156.
                        float middle = (from.y + to.y) * 0.5f;
                        p.strokeColor = unlocked ? LineOn : LineOff;
                        p.BeginPath();
                        p.MoveTo(from);
                        p.LineTo(new Vector2(from.x, middle));
                        p.LineTo(new Vector2(to.x, middle));
                        p.LineTo(to);
                        p.Stroke();
                    }
                }
            }
        }

        /// <summary>Triangle pointing left or right inside the element's
        /// content rect, scaled to the smaller side.</summary>
        sealed class ArrowElement : VisualElement
        {
            readonly bool _right;

            public ArrowElement(bool right)
            {
                _right = right;
                // Ignoring picking lets pointer events pass through the glyph to what lies
                // beneath.
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            void Draw(MeshGenerationContext context)
            {
                Rect r = contentRect;
                if (r.width < 1f || r.height < 1f) return;

                // h is 45% of the shorter side, and dir mirrors the shape for a left arrow. The
                // back edge sits h/2 behind the centre and is 1.5 h tall, so in a 40 × 40 rect h
                // is 18 and the edge is 27 tall.
                float h = Mathf.Min(r.width, r.height) * 0.45f;
                Vector2 ctr = r.center;
                float dir = _right ? 1f : -1f;

                Painter2D p = context.painter2D;

                p.fillColor = new Color(0.84f, 0.88f, 0.94f);
                p.BeginPath();
                p.MoveTo(new Vector2(ctr.x + dir * h * SumXpFill, ctr.y));
                p.LineTo(new Vector2(ctr.x - dir * h * 0.50f, ctr.y - h * 0.75f));
                p.LineTo(new Vector2(ctr.x - dir * h * 0.50f, ctr.y + h * 0.75f));
                p.ClosePath();
                p.Fill();
            }
        }

        public enum View : byte
        {
            None = 0,
            Title = 1,
            Tree = 2,
            Options = 3,
            Pause = 4,
            Summary = 5,
            Multi = 6,
            Lobby = 7,
            NetPause = 8,
            Heroes = 9,
            Library = 10,
            Patch = 11,
            Inventory = 12,
        }
    }
}
