using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrareLor.Core
{
    /// <summary>
    /// Builds the SQL for a lookup without exposing raw SQL to the user. The searched value is
    /// always passed as the <c>@value</c> parameter and identifiers are quoted for the target
    /// database.
    /// </summary>
    public static class LookupQueryBuilder
    {
        /// <summary>
        /// Both the advanced check and the simple builder depend on this exact name, so the data
        /// sources must bind it under the same name.
        /// </summary>
        public const string ValueParameter = "@value";
        public const string LimitParameter = "@limit";

        public static BuiltQuery Build(LookupRequest request, DataSourceKind kind)
        {
            if (request is null)
                throw new ArgumentNullException(nameof(request));

            return request.Mode == LookupQueryMode.Advanced
                ? BuildAdvanced(request)
                : BuildSimple(request, kind);
        }

        private static BuiltQuery BuildAdvanced(LookupRequest request)
        {
            var query = (request.QueryText ?? string.Empty).Trim();
            if (query.Length == 0)
                throw new InvalidOperationException("This profile has no query text.");

            // The check is case-insensitive and only looks for the substring, so "@VALUE" or
            // "@values" also passes.
            if (!query.AsSpan().Contains(ValueParameter.AsSpan(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The query must use " + ValueParameter + " where the selected cell value belongs.");

            // Advanced SQL expresses its own matching, so the selection is passed through verbatim.
            return new BuiltQuery(query, MatchValue(request));
        }

        /// <summary>
        /// Table and column names always go through SqlIdentifier quoting; only the literal
        /// keywords and the numeric limit are written as raw text.
        /// </summary>
        private static BuiltQuery BuildSimple(LookupRequest request, DataSourceKind kind)
        {
            var table = SqlIdentifier.QuoteTable(request.Table, kind);
            var searchColumn = SqlIdentifier.Quote(request.SearchColumn, kind);

            // Wildcard matching needs a text operand on SQL Server and PostgreSQL, so the searched
            // column is cast there; exact matching compares the column as typed. Text comparisons
            // use LIKE rather than ILIKE: ILIKE is PostgreSQL-only, and MySQL/MariaDB, SQL Server,
            // and Firebird all accept LIKE.
            if (request.MatchMode != LookupMatchMode.Exact)
            {
                // The cast happens before the column is written into WHERE, so it wraps only the
                // searched column and not the selected ones.
                if (kind == DataSourceKind.SqlServer)
                    searchColumn = "CAST(" + searchColumn + " AS nvarchar(max))";
                else if (kind == DataSourceKind.PostgreSql)
                    searchColumn = "CAST(" + searchColumn + " AS text)";
            }

            // Ask for one row beyond the limit so the UI can tell when results were cut off.
            var limit = (SafeLimit(request.Limit) + 1).ToString(CultureInfo.InvariantCulture);

            var sql = new StringBuilder("SELECT ");
            // Firebird uses FIRST n and SQL Server uses TOP (n) right after SELECT, while MySQL
            // and PostgreSQL take LIMIT at the end; each kind gets exactly one form.
            if (kind == DataSourceKind.Firebird)
                sql.Append("FIRST ").Append(limit).Append(' ');
            else if (kind == DataSourceKind.SqlServer)
                sql.Append("TOP (").Append(limit).Append(") ");
            // No columns configured means SELECT *, matching the empty result of ParseColumns for
            // "" or "*".
            if (request.Columns.Count == 0)
            {
                sql.Append('*');
            }
            else
            {
                for (var index = 0; index < request.Columns.Count; index++)
                {
                    if (index > 0)
                        sql.Append(", ");
                    sql.Append(SqlIdentifier.Quote(request.Columns[index], kind));
                }
            }

            sql.Append(" FROM ").Append(table);
            sql.Append(" WHERE ").Append(searchColumn);
            sql.Append(request.MatchMode == LookupMatchMode.Exact ? " = " : " LIKE ");
            sql.Append(ValueParameter);

            // SQL Server has no LIKE escape character by default, so declare one explicitly;
            // its TOP (n) cap is emitted above instead.
            if (request.MatchMode != LookupMatchMode.Exact
                && (kind == DataSourceKind.SqlServer || kind == DataSourceKind.PostgreSql || kind == DataSourceKind.Firebird))
                sql.Append(" ESCAPE '!'");

            // ORDER BY has to come after any ESCAPE clause and before LIMIT, or the statement is
            // invalid.
            AppendOrderBy(sql, request, kind);

            if (kind != DataSourceKind.Firebird && kind != DataSourceKind.SqlServer)
                sql.Append(" LIMIT ").Append(limit);

            return new BuiltQuery(sql.ToString(), MatchValue(request, kind));
        }

        private static void AppendOrderBy(StringBuilder sql, LookupRequest request, DataSourceKind kind)
        {
            if (request.Sorts is null || request.Sorts.Count == 0)
                return;

            // Duplicate sort columns are dropped case-insensitively, so only the first direction
            // given for a column is used.
            var ordered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var index = 0;
            foreach (var sort in request.Sorts)
            {
                var column = (sort?.Column ?? string.Empty).Trim();
                if (column.Length == 0 || !ordered.Add(column))
                    continue;

                sql.Append(index == 0 ? " ORDER BY " : ", ");
                sql.Append(SqlIdentifier.Quote(column, kind));
                // Null sorts were already skipped above because their column comes out empty.
                if (sort!.IsDescending)
                    sql.Append(" DESC");
                index++;
            }
        }

        /// <summary>
        /// The value handed to the driver, with LIKE wildcards made literal for non-exact matching.
        /// Escaping happens here rather than in SQL because the escape syntax differs across
        /// databases: MySQL paths use the default backslash escape, while SQL Server and
        /// PostgreSQL (and Firebird, which has no default escape) use an explicit <c>ESCAPE '!'</c>.
        /// </summary>
        private static string MatchValue(LookupRequest request, DataSourceKind kind = DataSourceKind.MySql)
        {
            // The value is trimmed in every mode, so leading and trailing spaces in the cell are
            // never searched for.
            var value = (request.Value ?? string.Empty).Trim();
            if (request.Mode == LookupQueryMode.Advanced || request.MatchMode == LookupMatchMode.Exact)
                return value;

            if (kind == DataSourceKind.SqlServer || kind == DataSourceKind.PostgreSql || kind == DataSourceKind.Firebird)
            {
                // "!" is escaped first; otherwise the "!" inserted before "%" and "_" would be
                // doubled. Example: "50%_a!" becomes "50!%!_a!!".
                var escaped = value.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");

                // SQL Server (T-SQL) treats "[" as the start of a bracketed character-class
                // pattern even inside LIKE ... ESCAPE '!', so it is escaped as well.
                // PostgreSQL's LIKE has no such class syntax: "[" is an ordinary character,
                // and escaping it would add a stray "!" to the pattern.
                if (kind == DataSourceKind.SqlServer)
                    escaped = escaped.Replace("[", "![");

                // StartsWith anchors only the start ("abc%"), and any other non-exact mode matches
                // anywhere ("%abc%").
                return request.MatchMode == LookupMatchMode.StartsWith
                    ? escaped + "%"
                    : "%" + escaped + "%";
            }

            // Escape the backslash first so the escapes added for the other wildcards survive.
            var escapedForMySql = value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            return request.MatchMode == LookupMatchMode.StartsWith
                ? escapedForMySql + "%"
                : "%" + escapedForMySql + "%";
        }

        /// <summary>
        /// The stored format is "column[:desc]" entries separated by commas; any direction other
        /// than "desc" means ascending.
        /// </summary>
        public static IReadOnlyList<LookupSort> ParseSorts(string? stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
                return new List<LookupSort>();

            var sorts = new List<LookupSort>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in stored.Split(','))
            {
                var item = part.Trim();
                if (item.Length == 0)
                    continue;

                // The last colon is used so that column names containing a colon still parse; a
                // leading colon leaves the whole item as the column.
                var separator = item.LastIndexOf(':');
                var column = separator > 0 ? item.Substring(0, separator).Trim() : item;
                var direction = separator > 0 ? item.Substring(separator + 1).Trim() : string.Empty;
                if (column.Length == 0 || !seen.Add(column))
                    continue;

                sorts.Add(new LookupSort(column,
                    string.Equals(direction, "desc", StringComparison.OrdinalIgnoreCase)
                        ? LookupSortDirection.Descending
                        : LookupSortDirection.Ascending));
            }

            return sorts;
        }

        /// <summary>Parses the profile's comma-separated column list. An empty string means all columns.</summary>
        public static IReadOnlyList<string> ParseColumns(string? stored)
        {
            var columns = new List<string>();
            // A bare "*" gives an empty list, which the builder reads as all columns.
            if (string.IsNullOrWhiteSpace(stored) || stored.Trim() == "*")
                return columns;

            foreach (var part in stored.Split(','))
            {
                var name = part.Trim();
                if (name.Length > 0)
                    columns.Add(name);
            }

            return columns;
        }

        public static LookupMatchMode ParseMatchMode(string? stored)
        {
            if (string.Equals(stored, "Contains", StringComparison.OrdinalIgnoreCase))
                return LookupMatchMode.Contains;
            // Both the UI label "Starts with" and the enum-style name are accepted; null or
            // anything unknown means Exact.
            if (string.Equals(stored, "Starts with", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stored, "StartsWith", StringComparison.OrdinalIgnoreCase))
                return LookupMatchMode.StartsWith;
            return LookupMatchMode.Exact;
        }

        /// <summary>
        /// Applies the profile's saved header labels to the returned column names. The stored
        /// form is comma-separated <c>original=Label</c> pairs; a header left unchanged
        /// round-trips as itself (<c>ID=ID</c>). Labels are matched by column name.
        /// </summary>
        public static IReadOnlyList<string> ApplyLabels(IReadOnlyList<string> columns, string? stored)
        {
            if (columns is null || columns.Count == 0 || string.IsNullOrWhiteSpace(stored))
                return columns ?? (IReadOnlyList<string>)new List<string>();

            var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An entry with no "=", or with "=" first, is skipped; a later duplicate original
            // overrides an earlier one.
            foreach (var pair in stored.Split(','))
            {
                var entry = pair.Trim();
                var separator = entry.IndexOf('=');
                if (separator <= 0)
                    continue;

                var original = entry.Substring(0, separator).Trim();
                var label = entry.Substring(separator + 1).Trim();
                if (original.Length > 0 && label.Length > 0)
                    labels[original] = label;
            }

            if (labels.Count == 0)
                return columns;

            var labeled = new List<string>(columns.Count);
            foreach (var column in columns)
                labeled.Add(labels.TryGetValue(column ?? string.Empty, out var label) ? label : column ?? string.Empty);
            return labeled;
        }

        /// <summary>
        /// Example: 0 or a negative value becomes 1, and 10000 becomes 500.
        /// </summary>
        public static int SafeLimit(int limit) => FrameworkPolyfills.Clamp(limit, 1, 500);
    }

    public sealed record BuiltQuery(string Sql, string Value);
}
