/*
 * Carries a single lookup from a value to a view the grid can show. Run trims the value, then
 * checks in turn the settings, the licence, the connection and the request. It returns the first
 * failure as an error view carrying the trimmed value. Once all pass, it creates a data source for
 * the connection, waits on the calling thread for its asynchronous lookup, and Convert turns the
 * rows and labelled column names into a result view. Cancellation is the one failure rethrown
 * instead of reported.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BrareLor.Core;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// Runs a lookup and converts the result to grid rows.
    ///
    /// Everything here is blocking; callers pass a cancellation token to
    /// abandon a lookup that is no longer wanted.
    /// </summary>
    internal static class LookupService
    {
        public static LookupResultView Run(string value, AddInSettings settings, CancellationToken cancellationToken)
        {
            string query = (value ?? string.Empty).Trim();
            // A blank or whitespace-only value is not a lookup; Idle is returned before settings
            // or licence are touched.
            if (query.Length == 0)
            {
                return LookupResultView.Idle();
            }

            if (settings == null)
            {
                return LookupResultView.Error(query, "Settings could not be read.");
            }

            // The licence is checked before the connection, so an unlicensed
            // add-in reports "licence required" rather than "not configured".
            string refusal = LicenseGate.Check();
            if (refusal.Length > 0)
            {
                return LookupResultView.Error(query, refusal + " Open About, then Manage License, to enter a key.");
            }

            ConnectionSettings connection = BuildConnectionSettings(settings);
            if (!connection.IsUsable)
            {
                return LookupResultView.Error(query, "No database is configured yet. Open Settings and fill in the Connections page.");
            }

            LookupRequest request;
            try
            {
                // Any exception from BuildRequest, including its own InvalidOperationException for
                // a missing table or search column, becomes an error view showing that exception's
                // message.
                request = BuildRequest(query, settings);
            }
            catch (Exception exception)
            {
                return LookupResultView.Error(query, exception.Message);
            }

            try
            {
                ILookupDataSource source = LookupDataSourceFactory.Create(connection);
                // GetAwaiter().GetResult() blocks until the lookup finishes and rethrows its
                // exception directly, not wrapped in an AggregateException, so the catches below
                // see the real type.
                LookupResult result = source.LookupAsync(request, cancellationToken).GetAwaiter().GetResult();
                return Convert(query, result, settings.LookupColumnLabels);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the caller that cancelled can tell an abandoned lookup from a failed
                // one.
                throw;
            }
            catch (Exception exception)
            {
                return LookupResultView.Error(query, Describe(exception));
            }
        }

        private static LookupResultView Convert(string value, LookupResult result, string columnLabels)
        {
            // No rows gives an Empty view, and labels are not applied.
            if (result.Rows.Count == 0)
            {
                return LookupResultView.Empty(value);
            }

            var columns = new List<string>(LookupQueryBuilder.ApplyLabels(result.Columns, columnLabels));
            var rows = new List<LookupRowView>(result.Rows.Count);
            foreach (IReadOnlyList<string> row in result.Rows)
            {
                // Each row is copied into its own list, so the view does not share row storage
                // with the data source's result.
                rows.Add(new LookupRowView(new List<string>(row)));
            }

            return LookupResultView.Success(value, columns, rows, result.Truncated);
        }

        internal static ConnectionSettings BuildConnectionSettings(AddInSettings settings)
        {
            DataSourceKind kind = LookupDataSourceFactory.ParseKind(settings.DataSourceKind);
            // Null strings from settings become empty; port and charset come from the factory for
            // the parsed kind.
            return new ConnectionSettings
            {
                Kind = kind,
                Host = settings.ConnectionHost ?? string.Empty,
                Port = LookupDataSourceFactory.ResolvePort(kind, settings.ConnectionPort),
                Database = settings.ConnectionDatabase ?? string.Empty,
                User = settings.ConnectionUser ?? string.Empty,
                Password = settings.ConnectionPassword ?? string.Empty,
                WindowsAuthentication = settings.ConnectionWindowsAuth,
                TrustServerCertificate = settings.ConnectionTrustCertificate,
                Charset = LookupDataSourceFactory.ResolveCharset(kind, settings.ConnectionCharset),
                TimeoutSeconds = settings.CommandTimeoutSeconds
            };
        }

        internal static LookupRequest BuildRequest(string value, AddInSettings settings)
        {
            // Advanced mode passes the stored query text and skips the table and search-column
            // check, which only simple mode needs.
            if (string.Equals(settings.LookupQueryMode, "Advanced", StringComparison.OrdinalIgnoreCase))
            {
                return new LookupRequest
                {
                    Mode = LookupQueryMode.Advanced,
                    QueryText = settings.LookupQueryText ?? string.Empty,
                    Value = value,
                    Limit = settings.LookupLimit,
                    TimeoutSeconds = settings.CommandTimeoutSeconds
                };
            }

            if (string.IsNullOrWhiteSpace(settings.LookupTable) || string.IsNullOrWhiteSpace(settings.LookupSearchColumn))
            {
                throw new InvalidOperationException("No table is configured yet. Open Settings and choose a table and a search column on the Lookup page.");
            }

            return new LookupRequest
            {
                Mode = LookupQueryMode.Simple,
                Table = settings.LookupTable,
                SearchColumn = settings.LookupSearchColumn,
                Columns = LookupQueryBuilder.ParseColumns(settings.LookupDisplayColumns),
                Sorts = LookupQueryBuilder.ParseSorts(settings.LookupSortColumns),
                MatchMode = LookupQueryBuilder.ParseMatchMode(settings.LookupMatchMode),
                Value = value,
                Limit = settings.LookupLimit,
                TimeoutSeconds = settings.CommandTimeoutSeconds
            };
        }

        private static string Describe(Exception exception)
        {
            // GetBaseException walks to the innermost exception, so the message shown is the root
            // cause's, not a wrapper's.
            return exception.GetBaseException().Message;
        }
    }
}
