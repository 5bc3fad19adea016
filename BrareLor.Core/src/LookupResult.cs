/*
 * Holds one lookup's output: column names, rows of string cells, and whether more rows came back
 * than the limit allowed.
 */
using System;
using System.Collections.Generic;

namespace BrareLor.Core
{
    public sealed class LookupResult
    {
        /// <summary>
        /// Shared instance with no columns, no rows and Truncated false, so callers can return it
        /// without allocating.
        /// </summary>
        public static LookupResult Empty { get; } = new LookupResult(
            Array.Empty<string>(),
            Array.Empty<IReadOnlyList<string>>(),
            false);

        /// <summary>
        /// Stores the given lists by reference, without null checks.
        /// </summary>
        public LookupResult(
            IReadOnlyList<string> columns,
            IReadOnlyList<IReadOnlyList<string>> rows,
            bool truncated)
        {
            Columns = columns;
            Rows = rows;
            Truncated = truncated;
        }

        public IReadOnlyList<string> Columns { get; }

        public IReadOnlyList<IReadOnlyList<string>> Rows { get; }

        /// <summary>True when the query returned more rows than the profile limit.</summary>
        public bool Truncated { get; }
    }
}
