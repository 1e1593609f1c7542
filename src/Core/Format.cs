using System;
using System.Globalization;

namespace DeltaVMap.Core;

/// <summary>The panel's number words: durations in their two largest units, delta-v in whole m/s.</summary>
internal static class Format
{
    private static readonly (double Seconds, string Unit)[] Units =
        [(365d * 86400d, "Y"), (86400d, "D"), (3600d, "H"), (60d, "M"), (1d, "S")];

    /// <summary>For example 93784 s reads "1 D 2 H"; infinity and NaN read "—".</summary>
    internal static string Duration(double seconds)
    {
        if (!double.IsFinite(seconds)) return "—";
        long key = DurationKey(seconds);
        int first = FirstUnit(key);
        long big = key / (long)Units[first].Seconds;
        string text = big.ToString(CultureInfo.InvariantCulture) + " " + Units[first].Unit;
        if (first + 1 < Units.Length)
        {
            long rest = key % (long)Units[first].Seconds / (long)Units[first + 1].Seconds;
            if (rest > 0) text += " " + rest.ToString(CultureInfo.InvariantCulture) + " " + Units[first + 1].Unit;
        }
        return text;
    }

    /// <summary>The seconds as Duration shows them, so two times with the same text have the same key.</summary>
    internal static long DurationKey(double seconds)
    {
        if (double.IsNaN(seconds)) return long.MinValue;
        if (double.IsInfinity(seconds) || seconds > 1e15) return long.MaxValue;
        long whole = (long)Math.Max(0d, Math.Round(seconds));
        int first = FirstUnit(whole);
        long step = (long)Units[Math.Min(first + 1, Units.Length - 1)].Seconds;
        return whole / step * step;
    }

    /// <summary>Whole metres per second with a thousands comma: 3200.4 reads "3,200".</summary>
    internal static string DvNumber(double metresPerSecond) =>
        Math.Round(metresPerSecond).ToString("N0", CultureInfo.InvariantCulture);

    private static int FirstUnit(long seconds)
    {
        for (int i = 0; i < Units.Length; i++)
        {
            if (seconds >= Units[i].Seconds) return i;
        }
        return Units.Length - 1;
    }
}
