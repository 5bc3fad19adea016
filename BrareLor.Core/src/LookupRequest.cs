using System;
using System.Collections.Generic;

namespace BrareLor.Core
{
    public sealed record LookupSort(
        string Column,
        LookupSortDirection Direction)
    {
        /// <summary>
        /// Only an explicit Descending value sorts descending; every other direction value is
        /// treated as ascending.
        /// </summary>
        public bool IsDescending => Direction == LookupSortDirection.Descending;
    }

    public sealed record LookupRequest
    {
        public LookupQueryMode Mode { get; init; }

        /// <summary>
        /// In simple mode this is quoted as a table name; advanced mode ignores it.
        /// </summary>
        public string Table { get; init; } = string.Empty;

        public string SearchColumn { get; init; } = string.Empty;

        /// <summary>
        /// Columns to return, in order. An empty list means all columns (<c>SELECT *</c>). Only the
        /// simple query mode uses this.
        /// </summary>
        public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

        public LookupMatchMode MatchMode { get; init; }

        public string QueryText { get; init; } = string.Empty;

        public IReadOnlyList<LookupSort> Sorts { get; init; } = Array.Empty<LookupSort>();

        /// <summary>
        /// The builder clamps this to 1..500 and asks for one extra row to detect truncation.
        /// </summary>
        public int Limit { get; init; } = 50;

        /// <summary>Seconds before the query is abandoned.</summary>
        public int TimeoutSeconds { get; init; } = 8;

        /// <summary>The selected cell's value. Always passed as a parameter, never spliced into SQL.</summary>
        public string Value { get; init; } = string.Empty;
    }
}
