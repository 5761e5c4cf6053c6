/*
 * Stores up to 24 labelled values with a display unit and formats them through StatText, which
 * prints a comma as the decimal separator in every culture. Changes matches two sheets by label
 * and formatted text, and appends one CardLine per new or visibly changed stat to a buffer the
 * caller owns.
 */
using System;
using MySwarm.Core;

namespace MySwarm.Sim;

/// <summary>Display-only quantity unit. Sim state remains scaled fixed-point.</summary>
public enum StatUnit : byte { Number, Percent, Bonus, Seconds, Meters, Speed, Factor }
/// <summary>Ordered, allocation-free list of labelled stat values.</summary>
public sealed class StatSheet
{
    public const int MaxRows = 24;
    /// <summary>
    /// The array is preallocated and reused: Clear only resets Count, and Add silently drops rows
    /// once 24 are stored.
    /// </summary>
    public readonly StatRow[] Rows = new StatRow[MaxRows];
    public int Count;
    public void Clear() => Count = 0;
    public void Add(string label, float value, StatUnit unit = StatUnit.Number)
    {
        if (Count >= MaxRows) return;
        Rows[Count].Label = label; Rows[Count].Value = value; Rows[Count].Unit = unit;
        Count++;
    }
    public int Find(string label)
    {
        // This is a linear scan in which the first match wins on duplicate labels; -1 means the
        // label is absent.
        for (var i = 0; i < Count; i++) if (Rows[i].Label == label) return i;
        return -1;
    }
    public string Text(int row) => StatText.Format(Rows[row].Value, Rows[row].Unit);
    /// <summary>Compact before/after deltas: one line per stat that actually moved.</summary>
    public static int Changes(StatSheet before, StatSheet after, CardLine[] lines, int count)
    {
        // count is the first free slot in lines, so results append after earlier entries; writing
        // stops once lines is full, and the return value is the new fill level.
        for (var i = 0; i < after.Count && count < lines.Length; i++)
        {
            var old = before.Find(after.Rows[i].Label);
            var text = after.Text(i);
            // Rows are compared as formatted text, so 1.004 against 1.001 (both print "1") is not
            // a change; rows present only in before are never listed.
            if (old >= 0 && before.Text(old) == text) continue;
            lines[count].Label = after.Rows[i].Label;
            lines[count].Before = old >= 0 ? before.Text(old) : null;
            lines[count].After = text;
            lines[count].Kind = old >= 0 ? LineKind.Changed : LineKind.New;
            count++;
        }
        return count;
    }
}
/// <summary>Culture-independent display formatting.</summary>
public static class StatText
{
    public static string Number(float value)
    {
        var abs = MathF.Abs(value);
        // The thresholds sit at rounding edges so the text stays short: 3.14159 gives "3,14",
        // 12.34 gives "12,3" and 150.6 gives "151".
        var decimals = abs < 9.995f ? 2 : abs < 99.95f ? 1 : 0;
        return Number(value, decimals);
    }
    public static string Number(float value, int decimals)
    {
        var raw = decimals >= 2 ? "0.##" : decimals == 1 ? "0.#" : "0";
        var text = value.ToString(raw, System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        // Tiny negatives such as -0.001 format as "-0"; this maps them to "0".
        return text == "-0" ? "0" : text;
    }
    private static string Hundredths(float value) => Number(value * 100f, MathF.Abs(value * 100f) < 99.95f ? 1 : 0);
    public static string Format(float value, StatUnit unit)
    {
        switch (unit)
        {
            case StatUnit.Percent: return Hundredths(value) + " %";
            case StatUnit.Bonus:
                var bonus = Hundredths(value);
                // The plus sign appears only for positive values that do not round to zero: 0.0001
                // gives "0 %", 0.05 gives "+5 %" and -0.05 gives "-5 %".
                return (value > 0f && bonus != "0" ? "+" : "") + bonus + " %";
            case StatUnit.Seconds: return Number(value) + " s";
            case StatUnit.Meters: return Number(value) + " m";
            case StatUnit.Speed: return Number(value) + " m/s";
            case StatUnit.Factor: return "x" + Number(value);
            default: return Number(value);
        }
    }
    public static string Big(double value)
    {
        var whole = (long)Math.Round(Math.Max(0d, value));
        var text = whole.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var output = new System.Text.StringBuilder(text.Length + text.Length / 3);
        for (var i = 0; i < text.Length; i++)
        {
            // Negatives clamp to 0, and a space goes before each digit whose remaining digit count
            // is a multiple of three, so 1234567 gives "1 234 567".
            if (i > 0 && (text.Length - i) % 3 == 0) output.Append(' ');
            output.Append(text[i]);
        }
        return output.ToString();
    }
}
