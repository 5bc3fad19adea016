using System;
using System.Collections.Generic;
using System.Text;

namespace BrareLor.Core
{
    /// <summary>
    /// The tints a column can be marked with, and the string they are stored as.
    ///
    /// <para>
    /// <see cref="ColumnColor.Fill"/> is the cell wash, and <see cref="ColumnColor.Swatch"/> is
    /// the same hue a shade deeper, for the menu chip.
    /// </para>
    /// </summary>
    public static class ColumnPalette
    {
        /// <summary>
        /// The stored word for "not coloured". It is not part of <see cref="Colors"/>, so
        /// <see cref="Encode"/> does not write it.
        /// </summary>
        public const string None = @"none";

        /// <summary>
        /// The colour with this name, or <c>null</c>.
        ///
        /// <para>
        /// Case-insensitive, so a hand-edited column comment still resolves. Null rather than a
        /// default colour, so <see cref="None"/> and an unknown name are not conflated.
        /// </para>
        /// </summary>
        public static ColumnColor Find(string name)
        {
            // A blank name gives null, the same as an unknown name, and never the None word.
            if (string.IsNullOrWhiteSpace(name))
                return null;

            string wanted = name.Trim();
            foreach (ColumnColor colour in Colors)
                if (string.Equals(colour.Name, wanted, StringComparison.OrdinalIgnoreCase))
                    return colour;
            return null;
        }

        /// <summary>
        /// The tints stored in a column comment, keyed by column name, case-insensitively.
        ///
        /// <para>
        /// Entries whose colour is not one of <see cref="Colors"/> are left out rather than
        /// passed through.
        /// </para>
        /// </summary>
        public static Dictionary<string, string> Parse(string stored)
        {
            Dictionary<string, string> marks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(stored))
                return marks;

            foreach (string entry in stored.Split(';'))
            {
                // The last '=' is used, so a column name that holds '=' still splits, as in
                // "a=b=sky", which gives column "a=b".
                int split = entry.LastIndexOf('=');
                // A split of zero means the entry has no column name. Minus one means there is no
                // '=' at all.
                if (split <= 0)
                    continue;

                string column = entry.Substring(0, split).Trim();
                string colour = entry.Substring(split + 1).Trim();
                if (column.Length == 0 || Find(colour) == null)
                    continue;

                // If a column appears twice, the later entry wins. Keys are compared ignoring
                // case, so "Price" and "price" are one column.
                marks[column] = colour;
            }
            return marks;
        }

        /// <summary>
        /// The column comment for a set of tints. Empty means no tints at all.
        ///
        /// <para>
        /// Entries keep the order the caller gives. Entries without a column name or with an
        /// unknown colour are dropped.
        /// </para>
        /// </summary>
        public static string Encode(IEnumerable<KeyValuePair<string, string>> marks)
        {
            if (marks == null)
                return string.Empty;

            StringBuilder stored = new StringBuilder();
            foreach (KeyValuePair<string, string> mark in marks)
            {
                // None is not in Colors, so a mark set to "none" is dropped rather than stored.
                if (string.IsNullOrWhiteSpace(mark.Key) || Find(mark.Value) == null)
                    continue;

                if (stored.Length > 0)
                    stored.Append(';');
                // Nothing escapes ';' or '='. Parse splits on ';', so a column name containing it
                // does not read back as written.
                stored.Append(mark.Key.Trim());
                stored.Append('=');
                // Colours are stored in lower case to match the palette names.
                stored.Append(mark.Value.Trim().ToLowerInvariant());
            }
            return stored.ToString();
        }

        /// <summary>
        /// Names must stay unique and in lower case, since Find returns the first name that
        /// matches, ignoring case.
        /// </summary>
        public static readonly IReadOnlyList<ColumnColor> Colors = new ColumnColor[] {
            new ColumnColor("amber", "Amber", "#FDECC8", "#E0A030"),
            new ColumnColor("rose", "Rose", "#FBDDDD", "#D06068"),
            new ColumnColor("lilac", "Lilac", "#E9DDF5", "#9068C0"),
            new ColumnColor("sky", "Sky", "#D6E9F8", "#3E88C8"),
            new ColumnColor("teal", "Teal", "#CFE8E4", "#2F9080"),
            new ColumnColor("lime", "Lime", "#DFEBC8", "#7A9A38"),
            new ColumnColor("sand", "Sand", "#EAE3D5", "#9A8763"),
            new ColumnColor("slate", "Slate", "#DFE4EA", "#6B7A8C")
        };
    }

    /// <summary>
    /// One entry on the cell colour menu. Both colours are <c>#RRGGBB</c> hex strings.
    /// </summary>
    /// <param name="Name">The stored word. Lower case, and unique within the palette.</param>
    /// <param name="Label">What the menu shows.</param>
    /// <param name="Fill">The grid wash.</param>
    /// <param name="Swatch">The menu chip, a shade deeper than the wash.</param>
    public sealed record ColumnColor(string Name, string Label, string Fill, string Swatch);
}
