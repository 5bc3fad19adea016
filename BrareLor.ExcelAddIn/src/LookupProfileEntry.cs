/*
 * Holds one saved lookup as a set of strings plus an integer limit, and turns it into a single
 * string and back. Encode writes every property as a key=value field joined by FieldSeparator,
 * escaping the query text so its line breaks cannot break the one-line format. Decode starts from
 * the constructor's defaults and overwrites only the fields it recognises, undoing that escaping
 * on the way. UniqueName and IsTaken keep profile names distinct, ignoring letter case, within a
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// One saved lookup.
    /// </summary>
    internal sealed class LookupProfileEntry
    {
        /// <summary>
        /// Joins fields; Append removes it from every value, so it only ever marks a boundary
        /// between fields.
        /// </summary>
        private const string FieldSeparator = "\x1F";

        /// <summary>
        /// Defaults kept for any field Decode does not find: display columns "*", Simple mode,
        /// Exact matching, a limit of 50, and empty strings elsewhere.
        /// </summary>
        public LookupProfileEntry()
        {
            Name = string.Empty;
            Table = string.Empty;
            SearchColumn = string.Empty;
            DisplayColumns = "*";
            SortColumns = string.Empty;
            ColumnLabels = string.Empty;
            WindowSize = string.Empty;
            ColumnWidths = string.Empty;
            ColumnColors = string.Empty;
            TableOffset = string.Empty;
            ConnectionName = string.Empty;
            QueryMode = "Simple";
            QueryText = string.Empty;
            MatchMode = "Exact";
            Limit = 50;
        }

        public string Name { get; set; }
        public string Table { get; set; }
        public string SearchColumn { get; set; }
        public string DisplayColumns { get; set; }
        public string SortColumns { get; set; }
        public string ColumnLabels { get; set; }
        public string WindowSize { get; set; }
        public string ColumnWidths { get; set; }
        public string ColumnColors { get; set; }
        public string TableOffset { get; set; }
        public string ConnectionName { get; set; }
        public string QueryMode { get; set; }
        public string QueryText { get; set; }
        public string MatchMode { get; set; }
        public int Limit { get; set; }

        /// <summary>
        /// A name is always required. Beyond that, advanced mode needs only query text and simple
        /// mode needs both a table and a search column, so every other field may stay empty in
        /// either mode.
        /// </summary>
        public bool IsUsable
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Name))
                {
                    return false;
                }

                return IsAdvanced
                    ? !string.IsNullOrWhiteSpace(QueryText)
                    : !string.IsNullOrWhiteSpace(Table) && !string.IsNullOrWhiteSpace(SearchColumn);
            }
        }

        public bool IsAdvanced
        {
            // Any QueryMode other than Advanced, in any letter case, counts as simple, including
            // unrecognised values that Decode stored unchanged.
            get { return string.Equals(QueryMode, "Advanced", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Copies all fifteen properties into a new entry.
        /// </summary>
        public LookupProfileEntry Clone()
        {
            return new LookupProfileEntry
            {
                Name = Name,
                Table = Table,
                SearchColumn = SearchColumn,
                DisplayColumns = DisplayColumns,
                SortColumns = SortColumns,
                ColumnLabels = ColumnLabels,
                WindowSize = WindowSize,
                ColumnWidths = ColumnWidths,
                ColumnColors = ColumnColors,
                TableOffset = TableOffset,
                ConnectionName = ConnectionName,
                QueryMode = QueryMode,
                QueryText = QueryText,
                MatchMode = MatchMode,
                Limit = Limit
            };
        }

        public string Encode()
        {
            var builder = new StringBuilder();
            Append(builder, "name", Name);
            Append(builder, "table", Table);
            Append(builder, "search", SearchColumn);
            Append(builder, "columns", DisplayColumns);
            Append(builder, "sort", SortColumns);
            Append(builder, "labels", ColumnLabels);
            Append(builder, "win", WindowSize);
            Append(builder, "widths", ColumnWidths);
            Append(builder, "colors", ColumnColors);
            Append(builder, "offset", TableOffset);
            Append(builder, "conn", ConnectionName);
            Append(builder, "mode", QueryMode);
            // Only the query text is escaped before Append; every other value goes in as it is,
            // with just the separator removed.
            Append(builder, "sql", EncodeText(QueryText));
            Append(builder, "match", MatchMode);
            Append(builder, "limit", Limit.ToString(CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        public static LookupProfileEntry Decode(string stored)
        {
            var entry = new LookupProfileEntry();
            if (string.IsNullOrWhiteSpace(stored))
            {
                return entry;
            }

            // Only the first '=' splits key from value, so values may contain '='. Fields without
            // '=' or with an empty key are skipped, unknown keys are ignored, and when a key is
            // repeated the last one wins.
            foreach (string field in stored.Split(new[] { FieldSeparator }, StringSplitOptions.None))
            {
                int split = field.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }

                string key = field.Substring(0, split);
                string value = field.Substring(split + 1);
                switch (key)
                {
                    case "name": entry.Name = value; break;
                    case "table": entry.Table = value; break;
                    case "search": entry.SearchColumn = value; break;
                    // Blank columns, mode or match fall back to their defaults, and a limit that
                    // is not an integer leaves 50 in place.
                    case "columns": entry.DisplayColumns = string.IsNullOrWhiteSpace(value) ? "*" : value; break;
                    case "sort": entry.SortColumns = value ?? string.Empty; break;
                    case "labels": entry.ColumnLabels = value ?? string.Empty; break;
                    case "win": entry.WindowSize = value ?? string.Empty; break;
                    case "widths": entry.ColumnWidths = value ?? string.Empty; break;
                    case "colors": entry.ColumnColors = value ?? string.Empty; break;
                    case "offset": entry.TableOffset = value ?? string.Empty; break;
                    case "conn": entry.ConnectionName = value; break;
                    case "mode": entry.QueryMode = string.IsNullOrWhiteSpace(value) ? "Simple" : value; break;
                    // DecodeText reverses EncodeText, so a query saved across several lines comes
                    // back on several lines.
                    case "sql": entry.QueryText = DecodeText(value); break;
                    case "match": entry.MatchMode = string.IsNullOrWhiteSpace(value) ? "Exact" : value; break;
                    case "limit":
                        int parsed;
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                        {
                            entry.Limit = parsed;
                        }
                        break;
                }
            }

            return entry;
        }

        /// <summary>
        /// Returns wanted, trimmed, or "New lookup" when blank, then appends " 2", " 3" and so on
        /// until no other entry has that name. With "Orders" and "Orders 2" taken, "Orders" becomes
        /// "Orders 3". The entry passed as self never clashes with its own name.
        /// </summary>
        public static string UniqueName(string wanted, IList<LookupProfileEntry> existing, LookupProfileEntry self)
        {
            string baseName = string.IsNullOrWhiteSpace(wanted) ? "New lookup" : wanted.Trim();
            string candidate = baseName;
            int number = 2;
            while (IsTaken(candidate, existing, self))
            {
                candidate = baseName + " " + number.ToString(CultureInfo.InvariantCulture);
                number++;
            }
            return candidate;
        }

        private static bool IsTaken(string name, IList<LookupProfileEntry> existing, LookupProfileEntry self)
        {
            if (existing == null)
            {
                return false;
            }

            foreach (LookupProfileEntry entry in existing)
            {
                // Self is excluded by reference, so another entry with an equal name still blocks
                // the candidate.
                if (!ReferenceEquals(entry, self) && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static void Append(StringBuilder builder, string key, string value)
        {
            // The separator goes only between fields, never leading or trailing; a null value
            // becomes empty.
            if (builder.Length > 0)
            {
                builder.Append(FieldSeparator);
            }

            builder.Append(key);
            builder.Append('=');
            builder.Append((value ?? string.Empty).Replace(FieldSeparator, string.Empty));
        }

        // Escapes backslashes and turns line breaks into \n, so a multi-line
        // query survives as a single field.
        private static string EncodeText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Backslashes are doubled first so the ones added for line breaks are not doubled
            // again. \r\n is replaced before \n and \r, so a Windows line break becomes one \n,
            // not two. For example, b, a backslash, then \r\n and c encodes as b, two backslashes,
            // backslash-n, c.
            return value
                .Replace("\\", "\\\\")
                .Replace("\r\n", "\\n")
                .Replace("\n", "\\n")
                .Replace("\r", "\\n");
        }

        private static string DecodeText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Reads left to right, taking each backslash together with the character after it:
            // backslash-n becomes a line break and a doubled backslash becomes one. Text that held
            // a literal backslash and n was encoded as two backslashes then n, so it decodes back
            // to backslash-n, not a break. A backslash before any other character, or at the very
            // end, is kept as it is.
            var decoded = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    char next = value[i + 1];
                    if (next == 'n')
                    {
                        // Every encoded break comes back as Environment.NewLine, whatever kind of
                        // break the query was saved with.
                        decoded.Append(Environment.NewLine);
                        i++;
                        continue;
                    }
                    if (next == '\\')
                    {
                        decoded.Append('\\');
                        i++;
                        continue;
                    }
                }
                decoded.Append(value[i]);
            }
            return decoded.ToString();
        }
    }
}
