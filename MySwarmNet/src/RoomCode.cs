using System;
using System.Text;

namespace MySwarm.Net
{
    /// Room codes short enough to be read aloud and typed on a phone: six
    /// letters drawn from a 20-symbol alphabet (about 26 bits) with the
    /// vowels, digits and the letters that are easily misread removed, so a
    /// code survives being said in a loud room. Collisions are still checked
    /// against the open rooms.
    public static class RoomCode
    {
        public const int Length = 6;
        /// <summary>
        /// 20 symbols over 6 places give 20^6 = 64,000,000 codes.
        /// </summary>
        public const string Alphabet = "BCDFGHJKLMNPQRSTVWXZ";

        /// <summary>
        /// A System.Random instance must not be used from several threads at once.
        /// </summary>
        public static string Generate(Random random)
        {
            var code = new char[Length];
            for (int i = 0; i < Length; i++) code[i] = Alphabet[random.Next(Alphabet.Length)];
            return new string(code);
        }

        public static bool IsValid(string code)
        {
            // Case-sensitive: lower-case letters are rejected, so typed input goes through
            // Normalize first.
            if (code == null || code.Length != Length) return false;
            for (int i = 0; i < Length; i++) if (Alphabet.IndexOf(code[i]) < 0) return false;
            return true;
        }

        /// Tidies what a player typed before it becomes a code: upper case,
        /// without separators. Dashes, underscores and spaces added when the
        /// code is read out are dropped.
        public static string Normalize(string typed)
        {
            // Null or empty input gives an empty string, which IsValid rejects. Only stripping and
            // upper-casing happen here, so "bcd-fgh" gives "BCDFGH", and any vowels or digits are
            // kept for IsValid to reject.
            if (string.IsNullOrEmpty(typed)) return "";
            var text = new StringBuilder(typed.Length);
            for (int i = 0; i < typed.Length; i++)
            {
                char c = typed[i];
                if (char.IsWhiteSpace(c) || c == '_' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.DashPunctuation) continue;
                text.Append(char.ToUpperInvariant(c));
            }
            return text.ToString();
        }
    }
}
