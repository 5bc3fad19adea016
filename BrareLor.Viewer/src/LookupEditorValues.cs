using System.Globalization;
using BrareLor.Core;

namespace BrareLor.Viewer;

/// <summary>
/// The editable parts of a lookup profile, as plain values.
/// </summary>
/// <remarks>
/// <para>
/// The profile editor is wired two ways at once: selecting a profile row fills the fields, and
/// every field forwards back onto the profile as it changes. This record is the one thing both
/// directions work with.
/// </para>
/// <para>
/// Deliberately not every profile field: the sizing and the column layout belong to the window
/// rather than to the search, so the editor must not be able to wipe them.
/// </para>
/// </remarks>
internal sealed record LookupEditorValues
{
	public string Table { get; init; } = string.Empty;

	public string SearchColumn { get; init; } = string.Empty;

	/// <summary>
	/// Defaults match LookupProfileEntry's constructor, so a values record built empty describes a
	/// fresh profile.
	/// </summary>
	public string DisplayColumns { get; init; } = LookupEditorState.AllColumns;

	public string SortColumns { get; init; } = string.Empty;

	public string ColumnLabels { get; init; } = string.Empty;

	public string ConnectionName { get; init; } = string.Empty;

	public string QueryMode { get; init; } = "Simple";

	public string QueryText { get; init; } = string.Empty;

	public string MatchMode { get; init; } = "Exact";

	/// <summary>The result cap. Null when the text is not a number greater than zero.</summary>
	public int? Limit { get; init; }

	/// <summary>
	/// The values currently held by a profile.
	/// </summary>
	public static LookupEditorValues From(LookupProfileEntry entry)
	{
		GuardArg.ThrowIfNull(entry);

		return new LookupEditorValues
		{
			Table = entry.Table,
			SearchColumn = entry.SearchColumn,
			DisplayColumns = entry.DisplayColumns,
			SortColumns = entry.SortColumns,
			ColumnLabels = entry.ColumnLabels,
			ConnectionName = entry.ConnectionName,
			QueryMode = entry.QueryMode,
			QueryText = entry.QueryText,
			MatchMode = entry.MatchMode,
			Limit = entry.Limit,
		};
	}

	/// <summary>
	/// Copy these values onto a profile.
	/// </summary>
	/// <remarks>
	/// A limit that means nothing leaves the profile's own one untouched, so a half-typed
	/// result limit cannot zero the profile out.
	/// </remarks>
	public void ApplyTo(LookupProfileEntry entry)
	{
		GuardArg.ThrowIfNull(entry);

		entry.Table = Table;
		entry.SearchColumn = SearchColumn;
		entry.DisplayColumns = DisplayColumns;
		entry.SortColumns = SortColumns;
		entry.ColumnLabels = ColumnLabels;
		entry.ConnectionName = ConnectionName;
		entry.QueryMode = QueryMode;
		entry.QueryText = QueryText;
		entry.MatchMode = MatchMode;

		// Null or non-positive leaves entry.Limit as it was; every other field is always
		// overwritten, empty strings included.
		if (Limit is int limit && limit > 0)
		{
			entry.Limit = limit;
		}
	}

	/// <summary>
	/// The result limit a piece of editor text means, or null when it means none.
	/// </summary>
	public static int? ParseLimit(string? text)
	{
		// Invariant culture and Integer style allow a leading sign but no group separators, so
		// "1,000" and "-5" both give null.
		return int.TryParse(
			(text ?? string.Empty).Trim(),
			NumberStyles.Integer,
			CultureInfo.InvariantCulture,
			out int limit) && limit > 0
				? limit
				: null;
	}
}
