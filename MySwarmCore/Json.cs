using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MySwarm.Core
{
    /// <summary>
    /// Lecture et écriture JSON de la sauvegarde, sur System.Text.Json. Parse gives a plain tree:
    /// object → Dictionary&lt;string, object&gt;, array → List&lt;object&gt;, number → double, true/false →
    /// bool, string → string, null → null. The getters tolerate a null dictionary, a missing key and
    /// a value of the wrong type, and then return their fallback.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Parses the whole text; malformed or truncated text throws FormatException.
        /// </summary>
        public static object Parse(string json)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                    return Convert(doc.RootElement);
            }
            catch (Exception e) when (e is JsonException || e is ArgumentException || e is InvalidOperationException)
            {
                throw new FormatException("JSON illisible : " + e.Message, e);
            }
        }

        /// <summary>
        /// The object under key, or an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> Object(Dictionary<string, object> obj, string key) =>
            Get(obj, key) as Dictionary<string, object> ?? new Dictionary<string, object>();

        /// <summary>
        /// The number under key, truncated toward zero and clamped to the int range (NaN gives fallback).
        /// </summary>
        public static int Int(Dictionary<string, object> obj, string key, int fallback)
        {
            if (!(Get(obj, key) is double d) || double.IsNaN(d)) return fallback;
            if (d >= int.MaxValue) return int.MaxValue;
            if (d <= int.MinValue) return int.MinValue;
            return (int)d;
        }

        public static string String(Dictionary<string, object> obj, string key, string fallback) =>
            Get(obj, key) is string s ? s : fallback;

        public static bool Bool(Dictionary<string, object> obj, string key, bool fallback) =>
            Get(obj, key) is bool b ? b : fallback;

        /// <summary>
        /// Appends value as a quoted JSON string. Accents stay readable; quotes, backslashes and
        /// control characters are escaped; a lone surrogate becomes U+FFFD (never throws, so a cut
        /// pseudo cannot stop a save). The same text always gives the same output.
        /// </summary>
        public static void WriteString(StringBuilder sb, string value)
        {
            sb.Append('"').Append(JavaScriptEncoder.UnsafeRelaxedJsonEscaping.Encode(value)).Append('"');
        }

        private static object Get(Dictionary<string, object> obj, string key) =>
            obj != null && obj.TryGetValue(key, out object v) ? v : null;

        private static object Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                {
                    var d = new Dictionary<string, object>();
                    foreach (JsonProperty p in e.EnumerateObject()) d[p.Name] = Convert(p.Value);
                    return d;
                }
                case JsonValueKind.Array:
                {
                    var l = new List<object>();
                    foreach (JsonElement it in e.EnumerateArray()) l.Add(Convert(it));
                    return l;
                }
                case JsonValueKind.Number:
                    return e.GetDouble();
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
