using System;
using System.Collections.Generic;
using System.Linq;
using BrareLor.Core;

namespace BrareLor.Viewer;

/// <summary>
/// The state behind the Lookups window's editor panel.
/// </summary>
///
/// <remarks>
/// <para>
/// Selecting a profile row fills the editor, and every change in any editor field writes
/// straight back onto the selected profile (which is what makes the profile dirty). Filling
/// the editor changes fields exactly as typing does, so the two directions have to be kept
/// apart.
/// </para>
/// <para>
/// <see cref="WhileFilling"/> marks a program fill. While it runs nothing may capture, so
/// writing a profile's values into the editor cannot echo straight back onto it.
/// </para>
/// <para>
/// Captures go only onto <see cref="Editing"/>, and only while it is still the
/// <see cref="Owner"/> the editor was attached to.
/// </para>
/// <para>
/// The free functions at the end are the small data conversions around the editor: splitting
/// the stored comma lists, parsing sort entries, and falling back to the first usable
/// profile when a remembered one has been removed. They are static and pure so they can be
/// reasoned about and tested without a window behind them.
/// </para>
/// </remarks>
internal sealed class LookupEditorState
{
	/// <summary>
	/// Show every column. A profile stores one in its display list; the editor shows an empty
	/// list instead.
	/// </summary>
	public const string AllColumns = "*";

	/// <summary>
	/// The profile the editor was attached to. Null after <see cref="Detach"/>.
	/// </summary>
	public LookupProfileEntry Owner { get; private set; }

	/// <summary>
	/// The profile captures currently write onto.
	/// </summary>
	public LookupProfileEntry Editing { get; set; }

	/// <summary>
	/// Captures are blocked while a program fill is in progress.
	/// </summary>
	public bool Suspended { get; private set; }

	/// <summary>
	/// Whether an edit may be copied onto the profile being filled.
	/// </summary>
	public bool CanCapture =>
		Editing is not null
		&& !Suspended
		&& ReferenceEquals(Owner, Editing);

	/// <summary>
	/// Point the editor at a newly selected profile.
	/// </summary>
	public void Attach(LookupProfileEntry entry)
	{
		Owner = entry ?? throw new ArgumentNullException(nameof(entry));
		// Captures go onto the profile only while Editing and Owner are the same object, so a
		// caller that repoints Editing elsewhere blocks captures until the next Attach.
		Editing = entry;
	}

	/// <summary>
	/// Stop the editor from showing any profile.
	/// </summary>
	public void Detach()
	{
		// Editing is left as it was, but with Owner null CanCapture stays false until the next
		// Attach, so a late field change after deselection writes nowhere.
		Owner = null;
	}

	/// <summary>
	/// Run code that fills editor fields from a profile, without letting those changes write
	/// back onto the profile.
	/// </summary>
	/// <remarks>
	/// Resets the flag even when the fill throws, and restores the previous value rather than
	/// clearing it, so a nested fill cannot open a gap for a capture to slip through.
	/// </remarks>
	public void WhileFilling(Action fill)
	{
		GuardArg.ThrowIfNull(fill);

		// Restoring the saved value rather than writing false keeps an outer fill suspended after
		// an inner fill returns.
		bool previous = Suspended;
		Suspended = true;
		try
		{
			fill();
		}
		finally
		{
			// Runs even when the fill throws, so one failed fill cannot leave the editor
			// permanently unable to capture.
			Suspended = previous;
		}
	}

	/// <summary>
	/// Copy the editor's current values onto the profile being filled, when that is allowed.
	/// </summary>
	/// <returns><c>true</c> when the values were copied; otherwise <c>false</c>.</returns>
	public bool Capture(LookupEditorValues edits)
	{
		// A false here is expected during fills and after Detach; callers treat it as "nothing
		// written", not as an error.
		if (!CanCapture)
		{
			return false;
		}

		edits.ApplyTo(Editing!);
		return true;
	}

	/// <summary>
	/// Split a stored comma list into its individual column names.
	/// </summary>
	/// <remarks>
	/// Empty titles are dropped and a case-insensitive duplicate is kept only once, so a
	/// hand-edited stored value cannot hand the grid two columns with the same header.
	/// </remarks>
	public static List<string> SplitColumns(string? stored)
	{
		List<string> result = new();
		// A lone "*" is the stored form of "all columns" and becomes an empty list, which the
		// editor shows as no chips.
		if (string.IsNullOrWhiteSpace(stored) || stored.Trim() == AllColumns)
		{
			return result;
		}

		// Case-insensitive, so "Name, name" yields only "Name": the first spelling seen wins.
		HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
		foreach (string piece in stored.Split(','))
		{
			string name = piece.Trim();
			if (name.Length > 0 && seen.Add(name))
			{
				result.Add(name);
			}
		}

		return result;
	}

	/// <summary>
	/// Join column names into a stored comma list.
	/// </summary>
	/// <remarks>
	/// Blank names are dropped, so clearing every chip still stores something the window
	/// reads back as "show every column".
	/// </remarks>
	public static string JoinColumns(IEnumerable<string>? names)
	{
		if (names is null)
		{
			return AllColumns;
		}

		List<string> kept = names
			.Select(name => (name ?? string.Empty).Trim())
			.Where(name => name.Length > 0)
			.ToList();

		// Empty input maps back to "*", so SplitColumns(JoinColumns([])) is empty again and the
		// round trip holds.
		return kept.Count == 0 ? AllColumns : string.Join(", ", kept);
	}

	/// <summary>
	/// Parse a stored sort list into column/direction pairs.
	/// </summary>
	/// <remarks>
	/// Entries without a column name are dropped, as are repeats of the same column. A
	/// direction that is neither <c>asc</c> nor <c>desc</c> reads back as ascending, which is
	/// the direction the window would use anyway.
	/// </remarks>
	public static List<(string Column, bool Descending)> ParseSorts(string? stored)
	{
		List<(string Column, bool Descending)> result = new();
		if (string.IsNullOrWhiteSpace(stored))
		{
			return result;
		}

		HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
		foreach (string piece in stored.Split(','))
		{
			string token = piece.Trim();
			if (token.Length == 0)
			{
				continue;
			}

			// The last colon splits, so "a:b:desc" gives column "a:b" descending; colon > 0 means
			// a leading colon keeps the whole token as the column.
			int colon = token.LastIndexOf(':');
			string column = colon > 0 ? token[..colon].Trim() : token;
			string direction = colon > 0 ? token[(colon + 1)..].Trim() : string.Empty;

			if (column.Length > 0 && seen.Add(column))
			{
				// Anything other than "desc", including "asc", a typo or no direction at all,
				// reads as ascending.
				result.Add((column, string.Equals(direction, "desc", StringComparison.OrdinalIgnoreCase)));
			}
		}

		return result;
	}

	/// <summary>
	/// Join column/direction pairs into the stored sort string.
	/// </summary>
	public static string JoinSorts(IEnumerable<(string Column, bool Descending)>? sorts)
	{
		if (sorts is null)
		{
			return string.Empty;
		}

		List<string> tokens = new();
		HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
		foreach ((string rawColumn, bool descending) in sorts)
		{
			string column = (rawColumn ?? string.Empty).Trim();
			// Keeps the first entry for a column, in line with ParseSorts, so joining and
			// re-parsing keeps the same order and directions.
			if (column.Length > 0 && seen.Add(column))
			{
				// The direction is always written out, so an entry parsed with no direction comes
				// back as an explicit ":asc".
				tokens.Add(column + (descending ? ":desc" : ":asc"));
			}
		}

		return string.Join(",", tokens);
	}

	/// <summary>
	/// The editor's sort entries that still belong to a shown column, in their stored order.
	/// </summary>
	///
	/// <remarks>
	/// The result preserves the order the sorts were given.
	/// </remarks>
	///
	/// <param name="sorts">
	/// The stored sort entries, in their configured order, direction included.
	/// </param>
	/// <param name="shownColumns">
	/// The display columns whose sorts are kept.
	/// </param>
	public static List<(string Column, bool Descending)> KeepSortsFor(
		IEnumerable<(string Column, bool Descending)> sorts,
		IReadOnlyCollection<string> shownColumns)
	{
		GuardArg.ThrowIfNull(sorts);
		GuardArg.ThrowIfNull(shownColumns);

		HashSet<string> shown = new(shownColumns, StringComparer.OrdinalIgnoreCase);
		// Matching ignores case, like the other column lookups, and the sorts keep their given
		// order and directions.
		return sorts.Where(sort => shown.Contains(sort.Column)).ToList();
	}

	/// <summary>
	/// Parse a stored column-label list into its column/label pairs.
	/// </summary>
	///
	/// <remarks>
	/// <para>
	/// Malformed entries - no name, no label, or a label identical to its own column - are
	/// skipped rather than failing the read.
	/// </para>
	///
	/// <para>
	/// On a duplicate name the last entry wins.
	/// </para>
	/// </remarks>
	public static Dictionary<string, string> ParseLabels(string? stored)
	{
		Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
		if (string.IsNullOrWhiteSpace(stored))
		{
			return result;
		}

		foreach (string piece in stored.Split(','))
		{
			string token = piece.Trim();
			// Only the first equals sign splits, so "a=b=c" gives column "a" and label "b=c";
			// equals <= 0 also drops a token that starts with "=".
			int equals = token.IndexOf('=');
			if (equals <= 0)
			{
				continue;
			}

			string column = token[..equals].Trim();
			string label = token[(equals + 1)..].Trim();

			// A label equal to its own column is meaningless and was never stored by the
			// editor; read it the same way if something wrote one by hand.
			if (column.Length > 0
				&& label.Length > 0
				&& !string.Equals(column, label, StringComparison.Ordinal))
			{
				// Indexer assignment, so a later duplicate overwrites an earlier one; JoinLabels
				// keeps the first, so a hand-edited duplicate changes winner on the next save.
				result[column] = label;
			}
		}

		return result;
	}

	/// <summary>
	/// Join column/label pairs into the stored column-labels string.
	/// </summary>
	///
	/// <remarks>
	/// Entries whose label is blank, cleaned away, or identical to the column are dropped,
	/// so the stored string only ever holds real renames and equals <see cref="string.Empty"/>
	/// when every column keeps its own title.
	/// </remarks>
	public static string JoinLabels(IEnumerable<(string Column, string Label)>? labels)
	{
		if (labels is null)
		{
			return string.Empty;
		}

		List<string> tokens = new();
		HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
		foreach ((string rawColumn, string rawLabel) in labels)
		{
			string column = (rawColumn ?? string.Empty).Trim();
			// Cleaning happens before the emptiness check, so a label made only of commas or
			// equals signs is dropped.
			string label = CleanLabel(rawLabel);

			if (column.Length > 0
				&& label.Length > 0
				&& !string.Equals(column, label, StringComparison.Ordinal)
				&& seen.Add(column))
			{
				tokens.Add(column + "=" + label);
			}
		}

		return string.Join(",", tokens);
	}

	/// <summary>
	/// Strip the separators of the stored column-labels string from a label.
	/// </summary>
	///
	/// <remarks>
	/// A comma would split the entry in two; an equals sign is the separator between a column
	/// and its label.
	/// </remarks>
	public static string CleanLabel(string? label)
	{
		// For example " A,=B " becomes "AB"; without this, "Col=a,b" would read back as "Col=a"
		// plus a stray "b".
		return (label ?? string.Empty).Replace(",", string.Empty).Replace("=", string.Empty).Trim();
	}

	/// <summary>
	/// The text a header shows for a column: its renamed label, or the column itself when
	/// none is configured.
	/// </summary>
	public static string LabelFor(string column, IReadOnlyDictionary<string, string> labels)
	{
		GuardArg.ThrowIfNull(labels);

		// An empty stored label falls back to the column, so a header is never blank while the
		// column has a name.
		return labels.TryGetValue(column ?? string.Empty, out string? label) && label.Length > 0
			? label
			: column ?? string.Empty;
	}

	/// <summary>
	/// The lookup profile to preselect: the remembered one when it still exists, otherwise
	/// the first profile that is usable, otherwise the first profile, otherwise nothing at all.
	/// </summary>
	///
	/// <remarks>
	/// Matching is case-insensitive.
	/// </remarks>
	public static string ResolveActiveProfileName(
		string? saved,
		IReadOnlyList<LookupProfileEntry> profiles)
	{
		GuardArg.ThrowIfNull(profiles);

		string wanted = (saved ?? string.Empty).Trim();
		if (wanted.Length > 0)
		{
			foreach (LookupProfileEntry entry in profiles)
			{
				if (string.Equals(entry.Name, wanted, StringComparison.OrdinalIgnoreCase))
				{
					// Returns the profile's own spelling, not the saved text, so callers get a
					// name that matches exactly.
					return entry.Name;
				}
			}
		}

		foreach (LookupProfileEntry entry in profiles)
		{
			if (entry.IsUsable)
			{
				return entry.Name;
			}
		}

		// Empty only when there are no profiles at all; callers must handle "" as "nothing to
		// select".
		return profiles.Count > 0 ? profiles[0].Name : string.Empty;
	}

	/// <summary>
	/// The search column the combo box should show for a profile's choice: the wanted one
	/// when it is among the offered columns, otherwise the first offered column.
	/// </summary>
	public static string ResolveSearchColumn(string? wanted, IReadOnlyList<string> chosen)
	{
		GuardArg.ThrowIfNull(chosen);

		string name = (wanted ?? string.Empty).Trim();

		foreach (string column in chosen)
		{
			if (string.Equals(column, name, StringComparison.OrdinalIgnoreCase))
			{
				return column;
			}
		}

		// A wanted column that is no longer offered quietly becomes the first one; empty only when
		// nothing is offered.
		return chosen.Count > 0 ? chosen[0] : string.Empty;
	}
}
