/*
 * Connects the lookup feature to a MySQL server: it tests connectivity, lists the tables and views
 * of the configured database, lists a table's columns and runs a parameterized lookup. Each call
 * that touches the server opens its own pooled connection through OpenAsync and disposes it when
 * done. Columns come first from the result shape of an empty probe query, with information_schema
 * used only when the probe yields nothing. Lookups take their SQL from LookupQueryBuilder, bind
 * one value parameter and read rows up to a safe limit as invariant-culture text. Describe turns
 * driver errors into readable messages.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace BrareLor.Core;

public sealed class MySqlLookupDataSource : ILookupDataSource
{
    /// <summary>
    /// Read on every call to build the connection string and to set command timeouts.
    /// </summary>
    private readonly ConnectionSettings _settings;

    public MySqlLookupDataSource(ConnectionSettings settings)
    {
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
    }

    public DataSourceKind Kind => DataSourceKind.MySql;

    /// <summary>
    /// Never throws. Any failure, including cancellation, becomes a failed result carrying
    /// Describe's message; success carries the server version reported by the opened connection.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            return ConnectionTestResult.Ok(connection.ServerVersion);
        }
        catch (System.Exception exception)
        {
            return ConnectionTestResult.Fail(Describe(exception));
        }
    }

    /// <summary>
    /// Lists base tables and views of the configured database sorted by name, and labels each row
    /// 'view' or 'table' in its third field.
    /// </summary>
    public async Task<IReadOnlyList<TableInfo>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new MySqlCommand(
            "SELECT TABLE_NAME, TABLE_SCHEMA, CASE WHEN TABLE_TYPE = 'VIEW' THEN 'view' ELSE 'table' END AS SOURCE_TYPE " +
            "FROM information_schema.TABLES " +
            "WHERE TABLE_SCHEMA = @schema AND TABLE_TYPE IN ('BASE TABLE', 'VIEW') " +
            "ORDER BY TABLE_NAME",
            connection);
        command.CommandTimeout = _settings.TimeoutSeconds;
        // The schema name is bound as a parameter rather than spliced into the SQL.
        command.Parameters.AddWithValue("@schema", _settings.Database);

        var tables = new List<TableInfo>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            tables.Add(new TableInfo(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return tables;
    }

    /// <summary>
    /// A name that fails SqlIdentifier.IsValid returns an empty list before any connection is
    /// opened.
    /// </summary>
    public async Task<IReadOnlyList<ColumnInfo>> GetColumnsAsync(string table, CancellationToken cancellationToken = default)
    {
        if (!SqlIdentifier.IsValid(table)) return System.Array.Empty<ColumnInfo>();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The probe's columns are used when there are any. Only when it returns none, because of
        // an error or no fields, does the information_schema query run on the same connection.
        var fromQuery = await TryGetColumnsFromQueryAsync(connection, table, cancellationToken).ConfigureAwait(false);
        if (fromQuery.Count > 0) return fromQuery;

        await using var command = new MySqlCommand(
            "SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS " +
            "WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION",
            connection);
        command.CommandTimeout = _settings.TimeoutSeconds;
        command.Parameters.AddWithValue("@schema", _settings.Database);
        command.Parameters.AddWithValue("@table", table);

        var columns = new List<ColumnInfo>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var dataType = reader.GetString(1);
            columns.Add(new ColumnInfo(reader.GetString(0), dataType, IsNumericType(dataType)));
        }
        return columns;
    }

    /// <summary>
    /// Runs a query that matches no rows, so the reader exposes field names and driver type names
    /// without transferring data. Cancellation is rethrown; any other failure returns an empty
    /// list, which sends GetColumnsAsync to its information_schema fallback.
    /// </summary>
    private async Task<IReadOnlyList<ColumnInfo>> TryGetColumnsFromQueryAsync(
        MySqlConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        try
        {
            var sql = $"SELECT * FROM {SqlIdentifier.Quote(table, Kind)} WHERE 1 = 0 LIMIT 0";
            await using var command = new MySqlCommand(sql, connection);
            command.CommandTimeout = _settings.TimeoutSeconds;
            var columns = new List<ColumnInfo>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            for (var index = 0; index < reader.FieldCount; index++)
            {
                var dataType = reader.GetDataTypeName(index);
                columns.Add(new ColumnInfo(reader.GetName(index), dataType, IsNumericType(dataType)));
            }
            return columns;
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return System.Array.Empty<ColumnInfo>();
        }
    }

    public async Task<LookupResult> LookupAsync(LookupRequest request, CancellationToken cancellationToken = default)
    {
        // The builder and OpenAsync run outside the try below, so their exceptions reach the
        // caller as they are rather than as LookupException.
        var built = LookupQueryBuilder.Build(request, Kind);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new MySqlCommand(built.Sql, connection);
        // Request timeouts are clamped to 1..120 seconds, so 0 becomes 1 and 300 becomes 120.
        command.CommandTimeout = Clamp(request.TimeoutSeconds, 1, 120);
        command.Parameters.AddWithValue(LookupQueryBuilder.ValueParameter, built.Value);

        try
        {
            // If the token fires while the command runs, TryCancel asks the server to stop it.
            // Disposing the registration at the end of the block detaches the callback once
            // reading has finished.
            using var cancellation = cancellationToken.Register(() =>
            {
                TryCancel(command);
            });
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            return await ReadAsync(reader, request, built, cancellationToken).ConfigureAwait(false);
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (System.Exception exception)
        {
            // Any other failure is wrapped with Describe's text and keeps the original as the
            // inner exception; cancellation has already been rethrown unchanged above.
            throw new LookupException(Describe(exception), exception);
        }
    }

    private static async Task<LookupResult> ReadAsync(DbDataReader reader, LookupRequest request, BuiltQuery built, CancellationToken cancellationToken)
    {
        var columns = new string[reader.FieldCount];
        for (var index = 0; index < reader.FieldCount; index++)
            columns[index] = reader.GetName(index);

        // One row beyond the limit is read only to detect truncation. With a limit of 100, reading
        // the 101st row sets truncated and stops the loop without storing that row.
        var limit = LookupQueryBuilder.SafeLimit(request.Limit);
        var rows = new List<IReadOnlyList<string>>();
        var truncated = false;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (rows.Count >= limit)
            {
                truncated = true;
                break;
            }
            var values = new string[reader.FieldCount];
            for (var index = 0; index < reader.FieldCount; index++)
                values[index] = await reader.IsDBNullAsync(index, cancellationToken).ConfigureAwait(false) ? "" : Format(reader.GetValue(index));
            rows.Add(values);
        }
        return new LookupResult(columns, rows, truncated);
    }

    /// <summary>
    /// Renders a cell with the invariant culture, so decimals use '.' whatever the locale. Dates
    /// use the fixed yyyy-MM-dd HH:mm:ss form, which drops fractional seconds, and byte arrays
    /// become 0x followed by their hex digits.
    /// </summary>
    private static string Format(object value)
    {
        switch (value)
        {
            case null:
            case System.DBNull:
                return "";
            case System.DateTime dateTime:
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            case decimal decimalValue:
                return decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case double doubleValue:
                return doubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case float floatValue:
                return floatValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case byte[] bytes:
                return "0x" + ToHex(bytes);
            default:
                return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. If opening fails, the
    /// connection is disposed here before the exception propagates.
    /// </summary>
    private async Task<MySqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new MySqlConnection(BuildConnectionString());
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private string BuildConnectionString()
    {
        // The port is clamped to 1..65535 and both timeouts to 1..120 seconds, so a port of 0
        // becomes 1 and a timeout of 500 becomes 120. Pooling lets the per-call connections reuse
        // physical ones.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = _settings.Host,
            Port = (uint)Clamp(_settings.Port, 1, 65535),
            Database = _settings.Database,
            UserID = _settings.User,
            Password = _settings.Password,
            ConnectionTimeout = (uint)Clamp(_settings.TimeoutSeconds, 1, 120),
            DefaultCommandTimeout = (uint)Clamp(_settings.TimeoutSeconds, 1, 120),
            Pooling = true
        };
        // A blank charset leaves the driver's default in place.
        if (!string.IsNullOrWhiteSpace(_settings.Charset))
            builder.CharacterSet = _settings.Charset;
        return builder.ConnectionString;
    }

    /// <summary>
    /// Maps known MySQL error codes to fixed user-facing text and otherwise falls back to the
    /// driver or exception message. The cancellation sentence only reaches TestConnectionAsync
    /// callers, because LookupAsync rethrows cancellation before calling this.
    /// </summary>
    private static string Describe(System.Exception exception)
    {
        if (exception is MySqlException mySql)
        {
            switch (mySql.ErrorCode)
            {
                case MySqlErrorCode.UnableToConnectToHost: return "Cannot reach the server. Check the host, the port and the network.";
                case MySqlErrorCode.AccessDenied:
                case MySqlErrorCode.PasswordNotAllowed: return "The server refused the user name or password.";
                case MySqlErrorCode.UnknownDatabase: return "The server has no database with that name.";
                case MySqlErrorCode.BadFieldError:
                case MySqlErrorCode.NoSuchTable: return "The table or a column no longer exists. Open Settings and load the lists from the database again.";
                default: return mySql.Message;
            }
        }
        if (exception is System.OperationCanceledException) return "The request was cancelled.";
        return exception.Message;
    }

    private static void TryCancel(DbCommand command)
    {
        // Errors are swallowed because this runs inside a token callback, where an exception would
        // surface from the code that cancelled the token.
        try { command.Cancel(); } catch { }
    }

    private static int Clamp(int value, int min, int max) => FrameworkPolyfills.Clamp(value, min, max);

    private static string ToHex(byte[] bytes) => FrameworkPolyfills.ToHexString(bytes);

    private static bool IsNumericType(string dataType)
    {
        // The type name is compared in lower case, so 'INT' and 'int' both count as numeric, while
        // any type not listed, such as 'varchar', does not.
        switch (dataType.ToLowerInvariant())
        {
            case "int":
            case "bit":
            case "bigint":
            case "double":
            case "smallint":
            case "mediumint":
            case "tinyint":
            case "decimal":
            case "numeric":
            case "float":
                return true;
        }
        return false;
    }
}
