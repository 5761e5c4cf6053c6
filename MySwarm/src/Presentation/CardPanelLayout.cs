using UnityEngine;

namespace MySwarm.Presentation
{
    // What one click on a panel of cards may do: pick a card, banish it with its own button, or reroll.
    public enum CardZone { None, Card, Banish, Reroll }

    // The geometry of a card panel, shared by the hit test and the panel draw.
    //
    // Panel coordinates have the screen's height at RefHeight units, so the same screen position is
    // the same panel fraction at any resolution.
    public static class CardPanelLayout
    {
        public const float RefHeight = 1080.0f;

        public const float CardWidth = 380.0f;       // up to three cards
        public const float CardHeight = 408.0f;
        public const float Gap = 36.0f;
        public const float Top = 300.0f;
        public const float NarrowWidth = 330.0f;     // from four cards up
        public const float NarrowGap = 24.0f;

        public const float BanishInset = 60.0f;      // from each of the card's side edges, so the button
        public const float BanishGap = 12.0f;        // reads as belonging to that card and no other
        public const float BanishHeight = 42.0f;

        public const float RerollWidth = 320.0f;
        public const float RerollHeight = 54.0f;
        public const float RerollTop = 776.0f;

        // The width a card is laid out at: the full width up to three cards, the narrow one above that.
        public static float WidthFor(int count)
        {
            return count <= 3 ? CardWidth : NarrowWidth;
        }

        static float GapFor(int count)
        {
            return count <= 3 ? Gap : NarrowGap;
        }

        public static Rect GetRect(int index, int count, float refWidth)
        {
            float w = WidthFor(count);
            float gap = GapFor(count);
            // Three full cards span 3 × 380 + 2 × 36 = 1212 units; four narrow ones span 4 × 330 +
            // 3 × 24 = 1392.
            float totalW = count * w + (count - 1) * gap;
            float startX = (refWidth - totalW) * 0.5f;
            return new Rect(startX + index * (w + gap), Top, w, CardHeight);
        }

        public static Rect BanishRect(int index, int count, float refWidth)
        {
            Rect card = GetRect(index, count, refWidth);
            // With full cards the button is 260 wide and spans 720 to 762, leaving 14 units above
            // the reroll bar at 776.
            return new Rect(card.x + BanishInset, card.yMax + BanishGap,
                card.width - BanishInset * 2.0f, BanishHeight);
        }

        public static Rect RerollRect(float refWidth)
        {
            return new Rect((refWidth - RerollWidth) * 0.5f, RerollTop, RerollWidth, RerollHeight);
        }

        public static Vector2 ToPanel(Vector2 mousePixel, int screenHeight)
        {
            float scale = screenHeight / RefHeight;
            // Flips y to a top-left origin and scales by height only; at 1440 pixels high, the
            // scale is 1.333.
            return new Vector2(mousePixel.x / scale, (screenHeight - mousePixel.y) / scale);
        }

        public static CardZone Locate(Vector2 mousePixel, int count, int screenWidth, int screenHeight,
            out int slot)
        {
            // The panel width follows the aspect: 16:9 gives 1920, and a 2560 × 1080 screen gives
            // 2560.
            float refWidth = screenWidth * RefHeight / screenHeight;
            Vector2 m = ToPanel(mousePixel, screenHeight);

            for (int i = 0; i < count; i++)
            {
                slot = i;
                // The first rect containing the point wins, so a card is tested before its own
                // button.
                if (GetRect(i, count, refWidth).Contains(m)) return CardZone.Card;
                if (BanishRect(i, count, refWidth).Contains(m)) return CardZone.Banish;
            }
            // Reroll and None report slot -1.
            slot = -1;
            return RerollRect(refWidth).Contains(m) ? CardZone.Reroll : CardZone.None;
        }

        // The card under the mouse, wherever on it, else -1.
        // mousePixel uses the display's bottom-left origin, which is what Input.mousePosition uses.
        public static int HitTest(Vector2 mousePixel, int count, int screenWidth, int screenHeight)
        {
            int slot;
            return Locate(mousePixel, count, screenWidth, screenHeight, out slot) == CardZone.Card ? slot : -1;
        }
    }
}
