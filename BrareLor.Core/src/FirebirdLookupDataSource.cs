/*
 * Answers lookups against a Firebird database. Each public call opens its own pooled connection
 * from the stored settings, runs its commands and disposes the connection at the end. Table and
 * column lists come from the RDB$ system tables. Column discovery first tries an empty SELECT * on
 * the quoted name and falls back to the catalog only when that yields nothing. A lookup runs the
 * SQL from LookupQueryBuilder with the search value bound as a varchar parameter, reads up to the
 * safe row limit as invariant-culture text, and turns driver errors into short user-facing
 * messages through Describe.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;

namespace BrareLor.Core;

public sealed class FirebirdLookupDataSource : ILookupDataSource
{
    private readonly ConnectionSettings _settings;

    /// <summary>
    /// Describe returns this both for the server's conversion and arithmetic errors and for
    /// client-side FormatException and InvalidCastException, so both give the user the same advice.
    /// </summary>
    private const string NotComparable = "The selected cell value cannot be compared against the search column. That column holds numbers or dates - open Settings and pick the column that holds the code you are looking up.";

    public FirebirdLookupDataSource(ConnectionSettings settings)
    {
        // Every connection string and command timeout is read from these settings, so they are
        // required up front.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public DataSourceKind Kind => DataSourceKind.Firebird;

    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The connection is opened only to prove that login works, and disposing it returns it
            // to the pool; any failure, cancellation included, becomes a failed result rather than
            // an exception.
            using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            return ConnectionTestResult.Ok(connection.ServerVersion);
        }
        catch (Exception exception)
        {
            return ConnectionTestResult.Fail(Describe(exception));
        }
    }

    public async Task<IReadOnlyList<TableInfo>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A relation counts as a user relation when RDB$SYSTEM_FLAG is 0 or null, hence the
        // COALESCE; a null RDB$VIEW_BLR marks a table, anything else a view.
        using var command = new FbCommand(
            "SELECT RDB$RELATION_NAME, CASE WHEN RDB$VIEW_BLR IS NULL THEN 'table' ELSE 'view' END AS SOURCE_TYPE " +
            "FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 ORDER BY RDB$RELATION_NAME", connection);
        command.CommandTimeout = _settings.TimeoutSeconds;

        var tables = new List<TableInfo>();
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Names come back padded with trailing spaces, hence TrimEnd; every entry carries the
            // configured database as its second value.
            tables.Add(new TableInfo(reader.GetString(0).TrimEnd(), _settings.Database, reader.GetString(1).TrimEnd()));
        }
        return tables;
    }

    public async Task<IReadOnlyList<ColumnInfo>> GetColumnsAsync(
        string table,
        CancellationToken cancellationToken = default)
    {
        // An invalid name returns an empty list without connecting, because the query-based path
        // later splices the name into SQL text.
        if (!SqlIdentifier.IsValid(table))
        {
            return Array.Empty<ColumnInfo>();
        }

        using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);

        // A non-empty result from the query-based path wins; its failures other than cancellation
        // come back as an empty list, which sends control to the catalog query below.
        var queryColumns = await TryGetColumnsFromQueryAsync(connection, table, cancellationToken).ConfigureAwait(false);
        if (queryColumns.Count > 0)
        {
            return queryColumns;
        }

        // Stored relation names are padded and unquoted ones are upper case, so the trimmed name
        // is matched both as given and upper-cased; for example 'customers' matches a stored
        // 'CUSTOMERS'.
        using var command = new FbCommand(
            "SELECT rf.RDB$FIELD_NAME, f.RDB$FIELD_TYPE " +
            "FROM RDB$RELATION_FIELDS rf JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE " +
            "WHERE TRIM(rf.RDB$RELATION_NAME) = @table OR TRIM(rf.RDB$RELATION_NAME) = @upperTable " +
            "ORDER BY rf.RDB$FIELD_POSITION", connection);
        command.CommandTimeout = _settings.TimeoutSeconds;
        string trimmedTable = table.Trim();
        command.Parameters.AddWithValue("@table", trimmedTable);
        command.Parameters.AddWithValue("@upperTable", trimmedTable.ToUpperInvariant());

        var columns = new List<ColumnInfo>();
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A null field type becomes code 0, which TypeName shows as 'type 0' and IsNumericType
            // treats as non-numeric.
            int typeCode = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
            columns.Add(new ColumnInfo(reader.GetString(0).TrimEnd(), TypeName(typeCode), IsNumericType(typeCode)));
        }
        return columns;
    }

    private async Task<IReadOnlyList<ColumnInfo>> TryGetColumnsFromQueryAsync(
        FbConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        string trimmedTable = table.Trim();
        IReadOnlyList<ColumnInfo> columns = await TryGetColumnsFromQuotedQueryAsync(connection, trimmedTable, cancellationToken).ConfigureAwait(false);
        // The trimmed name is tried first; only when that finds nothing and the name is not
        // already all upper case is it retried upper-cased, so 'Orders' may cost two queries and
        // 'ORDERS' one.
        if (columns.Count > 0 || string.Equals(trimmedTable, trimmedTable.ToUpperInvariant(), StringComparison.Ordinal))
        {
            return columns;
        }

        return await TryGetColumnsFromQuotedQueryAsync(connection, trimmedTable.ToUpperInvariant(), cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<ColumnInfo>> TryGetColumnsFromQuotedQueryAsync(
        FbConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        try
        {
            // WHERE 1 = 0 returns no rows, so the reader carries only column metadata; the name is
            // quoted because identifiers cannot be sent as parameters.
            string query = $"SELECT * FROM {SqlIdentifier.Quote(table, Kind)} WHERE 1 = 0";
            using var command = new FbCommand(query, connection);
            command.CommandTimeout = _settings.TimeoutSeconds;
            var columns = new List<ColumnInfo>();
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            for (int index = 0; index < reader.FieldCount; index++)
            {
                string dataType = reader.GetDataTypeName(index);
                // Here numeric-ness comes from the CLR field type, whereas the catalog path uses
                // the Firebird type code.
                columns.Add(new ColumnInfo(reader.GetName(index).Trim(), dataType, IsNumericType(reader.GetFieldType(index))));
            }
            return columns;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; any other failure, such as an unknown table, is treated as
            // 'no columns' so the caller can fall back.
            throw;
        }
        catch
        {
            return Array.Empty<ColumnInfo>();
        }
    }

    public async Task<LookupResult> LookupAsync(LookupRequest request, CancellationToken cancellationToken = default)
    {
        var built = LookupQueryBuilder.Build(request, Kind);
        using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);

        using var command = new FbCommand(built.Sql, connection);
        // The per-request timeout is clamped to 1..120 seconds, so 0 becomes 1 and 300 becomes
        // 120.
        command.CommandTimeout = Clamp(request.TimeoutSeconds, 1, 120);
        // The value is always bound as VarChar, whatever the column's type; when the server cannot
        // convert it, the error reaches Describe and becomes NotComparable.
        command.Parameters.Add(LookupQueryBuilder.ValueParameter, FbDbType.VarChar).Value = built.Value;

        try
        {
            // The registration asks the server to abort the running statement when the token
            // fires, besides passing the token to the async calls; it is disposed after the reader
            // and before the command.
            using var cancellation = cancellationToken.Register(() => TryCancel(command));
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            return await ReadAsync(reader, request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // The original exception stays available as the inner exception, while the message is
            // the friendly text from Describe.
            throw new LookupException(Describe(exception), exception);
        }
    }

    private static async Task<LookupResult> ReadAsync(
        DbDataReader reader, LookupRequest request, CancellationToken cancellationToken)
    {
        var columns = new string[reader.FieldCount];
        for (int index = 0; index < reader.FieldCount; index++)
        {
            columns[index] = reader.GetName(index).Trim();
        }

        // Truncation is detected by reading one row past the limit: with a limit of 50, the 51st
        // successful read sets truncated and stops without storing that row.
        int limit = LookupQueryBuilder.SafeLimit(request.Limit);
        var rows = new List<IReadOnlyList<string>>();
        bool truncated = false;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (rows.Count >= limit)
            {
                truncated = true;
                break;
            }

            var values = new string[reader.FieldCount];
            for (int index = 0; index < reader.FieldCount; index++)
            {
                // SQL NULL becomes an empty string, so in the output it looks the same as an empty
                // text value.
                values[index] = await reader.IsDBNullAsync(index, cancellationToken).ConfigureAwait(false)
                    ? string.Empty
                    : Format(reader.GetValue(index));
            }
            rows.Add(values);
        }

        return new LookupResult(columns, rows, truncated);
    }

    private static string Format(object? value)
    {
        // All values are rendered culture-invariant so output does not depend on the machine
        // locale: 1.5m prints as '1.5', padded CHAR text is trimmed, and bytes {0x0A, 0xFF} become
        // '0x0AFF'.
        return value switch
        {
            null or DBNull => string.Empty,
            string text => text.TrimEnd(),
            DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            decimal number => number.ToString(CultureInfo.InvariantCulture),
            double number => number.ToString(CultureInfo.InvariantCulture),
            float number => number.ToString(CultureInfo.InvariantCulture),
            byte[] bytes => "0x" + ToHex(bytes),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    private async Task<FbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new FbConnection(BuildConnectionString());
        // If opening fails, the connection is disposed before rethrowing; on success the caller
        // owns the open connection and must dispose it.
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private string BuildConnectionString()
    {
        // Port and connection timeout are clamped to valid ranges, so port 0 becomes 1; pooling is
        // on, which LookupConnectionPools.ClearAll can reset.
        var builder = new FbConnectionStringBuilder
        {
            DataSource = _settings.Host,
            Port = Clamp(_settings.Port, 1, 65535),
            Database = _settings.Database,
            UserID = _settings.User,
            Password = _settings.Password,
            ConnectionTimeout = Clamp(_settings.TimeoutSeconds, 1, 120),
            Pooling = true,
            Dialect = 3,
            ServerType = FbServerType.Default
        };

        // A blank charset leaves the driver's default in place instead of sending an empty value.
        if (!string.IsNullOrWhiteSpace(_settings.Charset))
        {
            builder.Charset = _settings.Charset;
        }

        return builder.ConnectionString;
    }

    private static string Describe(Exception exception)
    {
        // Firebird messages are matched by substring, ignoring case, and the first match wins; any
        // unmatched Firebird message is passed through unchanged.
        if (exception is FbException firebird)
        {
            string message = firebird.Message ?? string.Empty;
            if (message.AsSpan().Contains("Unable to complete network request".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return "Cannot reach the server. Check the host, the port and the network.";
            }
            if (message.AsSpan().Contains("Your user name and password".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return "The server refused the user name or password.";
            }
            if (message.AsSpan().Contains("No such file or directory".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || message.AsSpan().Contains("Unavailable database".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || message.AsSpan().Contains("I/O error".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return "The server cannot open that database file. Firebird needs the full path on the server, or an alias from aliases.conf.";
            }
            if (message.AsSpan().Contains("conversion error".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || message.AsSpan().Contains("arithmetic exception".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return NotComparable;
            }
            if (message.AsSpan().Contains("Column unknown".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || message.AsSpan().Contains("Table unknown".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return "The table or a column no longer exists. Open Settings and load the lists from the database again.";
            }
            return message;
        }

        // Only TestConnectionAsync can get here with a cancellation, since LookupAsync rethrows
        // cancellation before calling Describe.
        if (exception is OperationCanceledException)
        {
            return "The request was cancelled.";
        }
        if (exception is FormatException or InvalidCastException)
        {
            return NotComparable;
        }

        return exception.Message;
    }

    /// <summary>
    /// Codes without a name are shown as 'type ' plus the number, so the column list still has
    /// something to show for them.
    /// </summary>
    private static string TypeName(int typeCode) => typeCode switch
    {
        7 => "smallint",
        8 => "integer",
        10 => "float",
        12 => "date",
        13 => "time",
        14 => "char",
        16 => "bigint",
        27 => "double precision",
        35 => "timestamp",
        37 => "varchar",
        261 => "blob",
        _ => "type " + typeCode.ToString(CultureInfo.InvariantCulture)
    };

    private static bool IsNumericType(int typeCode) => typeCode switch
    {
        7 or 8 or 16 or 27 or 10 => true, // SHORT, LONG, INT64, DOUBLE, FLOAT
        _ => false
    };

    private static bool IsNumericType(Type type)
    {
        // Nullable<T> is unwrapped first, so int? counts as numeric just like int.
        return Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type) is
            TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 or TypeCode.Double or TypeCode.Single or
            TypeCode.Decimal or TypeCode.Byte or TypeCode.SByte or TypeCode.UInt16 or TypeCode.UInt32 or TypeCode.UInt64;
    }

    /// <summary>
    /// This runs from the token callback, possibly on another thread while the reader call is still
    /// pending, so any exception is swallowed and cannot escape the callback.
    /// </summary>
    private static void TryCancel(DbCommand command)
    {
        try
        {
            command.Cancel();
        }
        catch
        {
            // The round trip may already have completed.
        }
    }

    private static int Clamp(int value, int min, int max) => FrameworkPolyfills.Clamp(value, min, max);

    private static string ToHex(byte[] bytes) => FrameworkPolyfills.ToHexString(bytes);
}
