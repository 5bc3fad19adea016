using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrareLor.Viewer;

/// <summary>
/// A named search the Lookups window can run: a cell value and the table and column to look it up in.
/// </summary>
internal sealed class LookupProfileEntry
{
	/// <summary>
	/// The unit-separator control character, picked because it does not turn up in typed values;
	/// Append strips it from every value so a field cannot split early.
	/// </summary>
	private const string FieldSeparator = "\u001F";

	public LookupProfileEntry()
	{
		Name = string.Empty;
		Table = string.Empty;
		SearchColumn = string.Empty;
		DisplayColumns = LookupEditorState.AllColumns;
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
		// Decode starts from these defaults, so a stored string with a key missing keeps the value
		// shown here.
		Limit = 50;
	}

	public string Name { get; set; }

	public string Table { get; set; }

	public string SearchColumn { get; set; }

	/// <summary>Comma-separated column names to show; empty or <c>*</c> means all columns.</summary>
	public string DisplayColumns { get; set; }

	/// <summary>
	/// The saved result order: comma-separated <c>Column:asc</c> or <c>Column:desc</c> entries.
	/// </summary>
	public string SortColumns { get; set; }

	/// <summary>
	/// Display renames: comma-separated <c>Column=Label</c> entries.
	/// </summary>
	/// <remarks>
	/// Only the on-screen title changes; the underlying column keeps its name everywhere else.
	/// </remarks>
	public string ColumnLabels { get; set; }

	/// <summary>
	/// The window's saved size, or empty when none was saved.
	/// </summary>
	public string WindowSize { get; set; }

	/// <summary>
	/// The user's column widths, in the order they are saved.
	/// </summary>
	public string ColumnWidths { get; set; }

	/// <summary>
	/// The user's column header colors, in the order they are saved.
	/// </summary>
	public string ColumnColors { get; set; }

	/// <summary>
	/// The window's manual table offset, or empty when none was saved.
	/// </summary>
	public string TableOffset { get; set; }

	/// <summary>
	/// The configured connection to query, by its user-facing name.
	/// </summary>
	public string ConnectionName { get; set; }

	/// <summary>
	/// "Simple" or "Advanced".
	/// </summary>
	public string QueryMode { get; set; }

	/// <summary>
	/// The custom query text, used only when <see cref="QueryMode"/> is Advanced.
	/// </summary>
	public string QueryText { get; set; }

	public string MatchMode { get; set; }

	/// <summary>
	/// How many results to fetch.
	/// </summary>
	///
	/// <remarks>
	/// The 50 default keeps profiles saved before this field existed reading back unchanged,
	/// and therefore exactly as they behaved then.
	/// </remarks>
	public int Limit { get; set; }

	/// <summary>
	/// Whether the profile can run.
	/// </summary>
	/// <remarks>
	/// A named simple profile is usable once it names a table and a search column, and a named
	/// advanced one once it has query text.
	/// </remarks>
	public bool IsUsable => !string.IsNullOrWhiteSpace(Name)
		&& (IsAdvanced
			? !string.IsNullOrWhiteSpace(QueryText)
			: !string.IsNullOrWhiteSpace(Table) && !string.IsNullOrWhiteSpace(SearchColumn));

	/// <summary>
	/// Whether the saved profile runs its own query text.
	/// </summary>
	public bool IsAdvanced => string.Equals(QueryMode, "Advanced", StringComparison.OrdinalIgnoreCase);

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
			Limit = Limit,
		};
	}

	public string Encode()
	{
		StringBuilder builder = new();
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
		// Only the query text is escaped; other values are written as they are apart from the
		// field separator.
		Append(builder, "sql", EncodeText(QueryText));
		Append(builder, "match", MatchMode);
		Append(builder, "limit", Limit.ToString(CultureInfo.InvariantCulture));
		return builder.ToString();
	}

	public static LookupProfileEntry Decode(string stored)
	{
		LookupProfileEntry entry = new();
		if (string.IsNullOrWhiteSpace(stored))
		{
			return entry;
		}

		// Unknown keys fall through the switch and are ignored, and a repeated key lets its last
		// occurrence win.
		foreach (string part in stored.Split(new[] { FieldSeparator }, StringSplitOptions.None))
		{
			int equals = part.IndexOf('=');
			// A part with no "=" or starting with "=" is skipped; the value is everything after
			// the first "=", so values may contain "=".
			if (equals <= 0)
			{
				continue;
			}

			string key = part[..equals];
			string value = part[(equals + 1)..];
			switch (key)
			{
				case "name":
					entry.Name = value;
					break;
				case "table":
					entry.Table = value;
					break;
				case "search":
					entry.SearchColumn = value;
					break;
				case "columns":
					// A blank stored list becomes "*", matching the constructor default, so "all
					// columns" has one form in memory.
					entry.DisplayColumns = string.IsNullOrWhiteSpace(value) ? LookupEditorState.AllColumns : value;
					break;
				case "sort":
					entry.SortColumns = value ?? string.Empty;
					break;
				case "labels":
					entry.ColumnLabels = value ?? string.Empty;
					break;
				case "win":
					entry.WindowSize = value ?? string.Empty;
					break;
				case "widths":
					entry.ColumnWidths = value ?? string.Empty;
					break;
				case "colors":
					entry.ColumnColors = value ?? string.Empty;
					break;
				case "offset":
					entry.TableOffset = value ?? string.Empty;
					break;
				case "conn":
					entry.ConnectionName = value;
					break;
				case "mode":
					entry.QueryMode = string.IsNullOrWhiteSpace(value) ? "Simple" : value;
					break;
				case "sql":
					entry.QueryText = DecodeText(value);
					break;
				case "match":
					entry.MatchMode = string.IsNullOrWhiteSpace(value) ? "Exact" : value;
					break;
				case "limit":
					// Unlike ParseLimit this takes zero and negatives as they are; a non-number
					// keeps the default of 50.
					if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int limit))
					{
						entry.Limit = limit;
					}
					break;
			}
		}

		return entry;
	}

	/// <summary>
	/// A name that does not collide with an existing profile, derived from <paramref name="wanted"/>.
	/// </summary>
	/// <remarks>
	/// Appends " 2", " 3", ... rather than overwriting. <paramref name="self"/> is excluded so a
	/// profile never collides with itself.
	/// </remarks>
	public static string UniqueName(string wanted, IList<LookupProfileEntry>? existing, LookupProfileEntry self)
	{
		string baseName = string.IsNullOrWhiteSpace(wanted) ? "New lookup" : wanted.Trim();
		string candidate = baseName;
		int suffix = 2;
		// Case-insensitive, so with "Sales" and "sales 2" taken, "SALES" resolves to "SALES 3".
		while (IsTaken(candidate, existing, self))
		{
			candidate = baseName + " " + suffix.ToString(CultureInfo.InvariantCulture);
			suffix++;
		}

		return candidate;
	}

	private static bool IsTaken(string name, IList<LookupProfileEntry>? existing, LookupProfileEntry self)
	{
		if (existing is null)
		{
			return false;
		}

		foreach (LookupProfileEntry entry in existing)
		{
			if (!ReferenceEquals(entry, self) && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	private static void Append(StringBuilder builder, string key, string value)
	{
		if (builder.Length > 0)
		{
			builder.Append(FieldSeparator);
		}

		builder.Append(key);
		builder.Append('=');
		builder.Append((value ?? string.Empty).Replace(FieldSeparator, string.Empty));
	}

	// The SQL is multi-line, and this store reads one line at a time, so newlines are escaped rather
	// than written through. The escape is reversible; a backslash is escaped first so a literal "\n"
	// in the query survives the round trip instead of becoming a line break.
	private static string EncodeText(string? value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}

		// Order matters: backslashes are doubled before newlines become "\n". "\r\n", "\n" and a
		// lone "\r" all become "\n", so line endings come back as Environment.NewLine, not as they
		// were.
		return value.Replace("\\", "\\\\").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
	}

	private static string DecodeText(string? value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}

		StringBuilder builder = new(value.Length);
		for (int i = 0; i < value.Length; i++)
		{
			// A trailing lone backslash or an unknown escape such as "\t" is copied as it stands
			// instead of failing.
			if (value[i] == '\\' && i + 1 < value.Length)
			{
				char next = value[i + 1];
				if (next == 'n')
				{
					builder.Append(Environment.NewLine);
					i++;
					continue;
				}
				if (next == '\\')
				{
					builder.Append('\\');
					i++;
					continue;
				}
			}

			builder.Append(value[i]);
		}

		return builder.ToString();
	}
}
