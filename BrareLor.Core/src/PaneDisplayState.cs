/*
 * Converts pane layout to and from stored strings: column widths as name=value pairs joined by
 * ';', and integer offsets clamped into range. Parsing skips malformed entries instead of failing.
 * The invariant culture is used in both directions, so encoded text reads back the same under any
 * locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrareLor.Core;

public static class PaneDisplayState
{
    /// <summary>
    /// Splits the text on ';' and each part at its last '='. Names are matched without regard to
    /// case, and a later duplicate wins. 'Name=120;Id = 40.5;=9;bad' gives Name 120 and Id 40.5,
    /// because '=9' has no name and 'bad' has no '='.
    /// </summary>
    public static Dictionary<string, double> ReadWidths(string? stored)
    {
        var widths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(stored)) return widths;
        foreach (var part in stored!.Split(';'))
        {
            var separator = part.LastIndexOf('=');
            if (separator <= 0) continue;
            var name = part.Substring(0, separator).Trim();
            var text = part.Substring(separator + 1).Trim();
            double value;
            if (name.Length > 0 && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                widths[name] = value;
        }
        return widths;
    }

    public static string EncodeWidths(IEnumerable<KeyValuePair<string, double>> widths)
    {
        var parts = new List<string>();
        foreach (var entry in widths)
            if (!string.IsNullOrWhiteSpace(entry.Key))
                parts.Add(entry.Key+"="+entry.Value.ToString(CultureInfo.InvariantCulture));
        return string.Join(";", parts);
    }

    public static bool ShouldCarryForward(string? stored) => !string.IsNullOrWhiteSpace(stored);

    /// <summary>
    /// Blank values never match, not even each other; otherwise the comparison ignores case and
    /// surrounding spaces.
    /// </summary>
    public static bool SameLookup(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        return string.Equals(left!.Trim(), right!.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static int ReadOffset(string? stored, int fallback, int maximum)
    {
        int value;
        if (!string.IsNullOrWhiteSpace(stored) && int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return Math.Max(0, Math.Min(value, maximum));
        return Math.Max(0, Math.Min(fallback, maximum));
    }

    /// <summary>
    /// Negative values become 0. With a usable width, the offset keeps minimumVisible units
    /// showing: a value of 500, available 400, minimumVisible 100 and maximum 1000 give 300. A NaN
    /// or non-positive width only caps the value at maximum.
    /// </summary>
    public static int ClampOffset(int value, double available, int maximum, int minimumVisible)
    {
        if (value < 0) return 0;
        if (double.IsNaN(available) || available <= 0) return Math.Min(value, maximum);
        var limit = (int)Math.Max(0, Math.Min(maximum, available - minimumVisible));
        return Math.Min(value, limit);
    }
}
