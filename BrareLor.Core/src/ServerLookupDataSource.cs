/*
 * Answers lookup-source requests against a live database. Each public call opens its own
 * connection through OpenAsync, runs one command and disposes both before returning, so only the
 * constructor's settings persist between calls. Lookups run SQL from LookupQueryBuilder with one
 * bound value, and ReadAsync turns the rows into strings and caps them. A failed connection test
 * comes back as a result value, while a failed lookup that is not a cancellation is thrown as
 * LookupException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NpgsqlTypes;

namespace BrareLor.Core;

public sealed class ServerLookupDataSource : ILookupDataSource
{
    private readonly ConnectionSettings _settings;

    public ServerLookupDataSource(ConnectionSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public DataSourceKind Kind => _settings.Kind;

    /// <summary>
    /// Opening the connection is the test — credentials, reachability and TLS all surface here.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Every exception, cancellation included, becomes a failed result here, so callers of this
        // method check the result instead of catching.
        try
        {
            using DbConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            return ConnectionTestResult.Ok(connection.ServerVersion);
        }
        catch (Exception exception)
        {
            return ConnectionTestResult.Fail(Describe(exception));
        }
    }

    public async Task<IReadOnlyList<TableInfo>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        using DbConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        using DbCommand command = connection.CreateCommand();
        // Reader columns are 0 = table name, 1 = schema and 2 = 'view' or 'table'; the listed
        // system schemas are filtered out.
        command.CommandText =
            "SELECT TABLE_NAME, TABLE_SCHEMA, CASE WHEN TABLE_TYPE = 'VIEW' THEN 'view' ELSE 'table' END " +
            "FROM INFORMATION_SCHEMA.TABLES " +
            "WHERE TABLE_TYPE IN ('BASE TABLE', 'VIEW') " +
            "AND TABLE_SCHEMA NOT IN ('information_schema', 'pg_catalog', 'sys') " +
            "ORDER BY TABLE_SCHEMA, TABLE_NAME";
        command.CommandTimeout = _settings.TimeoutSeconds;

        var tables = new List<TableInfo>();
        using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The first value is the quoted schema.table: schema public and table orders on
            // PostgreSql give "public"."orders". Qualify throws for a name failing IsValid, which
            // ends the whole listing.
            tables.Add(new TableInfo(
                SqlIdentifier.Qualify(reader.GetString(1), reader.GetString(0), Kind),
                reader.GetString(1),
                reader.GetString(2)));
        }

        return tables;
    }

    public async Task<IReadOnlyList<ColumnInfo>> GetColumnsAsync(string table, CancellationToken cancellationToken = default)
    {
        // Quoting runs before any connection is opened, so a malformed name fails with
        // ArgumentException without touching the server.
        string quoted = SqlIdentifier.QuoteTable(table, Kind);
        using DbConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        using DbCommand command = connection.CreateCommand();
        // An always-false predicate reads the schema without moving any rows.
        command.CommandText = "SELECT * FROM " + quoted + " WHERE 1 = 0";
        command.CommandTimeout = _settings.TimeoutSeconds;

        using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var columns = new List<ColumnInfo>();
        for (int index = 0; index < reader.FieldCount; index++)
        {
            string dataType = reader.GetDataTypeName(index);
            columns.Add(new ColumnInfo(reader.GetName(index), dataType, IsNumericType(dataType)));
        }

        return columns;
    }

    public async Task<LookupResult> LookupAsync(LookupRequest request, CancellationToken cancellationToken = default)
    {
        // The builder supplies the SQL text and the single value bound below under
        // LookupQueryBuilder.ValueParameter.
        BuiltQuery built = LookupQueryBuilder.Build(request, Kind);
        using DbConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        using DbCommand command = connection.CreateCommand();
        command.CommandText = built.Sql;
        // Lookups take their timeout from the request, passed through Clamp with bounds 1 and 120,
        // not from the settings used by the schema calls.
        command.CommandTimeout = Clamp(request.TimeoutSeconds, 1, 120);

        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = LookupQueryBuilder.ValueParameter;
        parameter.Value = built.Value;
        // A varchar bound without an explicit type is inferred as text by the server, so
        // comparing it against a numeric or date column fails before any row is read.
        if (parameter is Npgsql.NpgsqlParameter postgres)
        {
            postgres.NpgsqlDbType = NpgsqlDbType.Unknown;
        }

        command.Parameters.Add(parameter);

        try
        {
            // If the token fires mid-query, TryCancel asks the server to stop the command. The
            // registration is disposed when the try block exits, which is before the command is
            // disposed at the end of the method.
            using var cancellation = cancellationToken.Register(() => TryCancel(command));
            using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            return await ReadAsync(reader, request, built, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is rethrown as LookupException carrying the driver's message, with
            // the original exception kept as the inner one.
            throw new LookupException(Describe(exception), exception);
        }
    }

    private static async Task<LookupResult> ReadAsync(DbDataReader reader, LookupRequest request, BuiltQuery built, CancellationToken cancellationToken)
    {
        var columns = new string[reader.FieldCount];
        for (int index = 0; index < reader.FieldCount; index++)
        {
            columns[index] = reader.GetName(index);
        }

        // With SafeLimit giving 100, a 101st row sets truncated and stops reading. Exactly 100
        // rows end the loop normally with truncated false.
        int limit = LookupQueryBuilder.SafeLimit(request.Limit);
        var rows = new List<IReadOnlyList<string>>();
        bool truncated = false;

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Reading one past the limit distinguishes "exactly limit" from "truncated".
            if (rows.Count >= limit)
            {
                truncated = true;
                break;
            }

            var values = new string[reader.FieldCount];
            for (int index = 0; index < reader.FieldCount; index++)
            {
                // Database nulls become empty strings, so a null and an empty text value look the
                // same in the result.
                values[index] = await reader.IsDBNullAsync(index, cancellationToken).ConfigureAwait(false)
                    ? string.Empty
                    : Format(reader.GetValue(index));
            }

            rows.Add(values);
        }

        return new LookupResult(columns, rows, truncated);
    }

    /// <summary>
    /// Formats values with the invariant culture, so decimal 1234.5 gives 1234.5 rather than 1234,5
    /// on every machine.
    /// </summary>
    private static string Format(object? value)
    {
        switch (value)
        {
            case null or DBNull:
                return string.Empty;
            case DateTime date:
                // Dates use a fixed pattern down to the second; any fractional seconds are
                // dropped.
                return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            case decimal number:
                return number.ToString(CultureInfo.InvariantCulture);
            case double number:
                return number.ToString(CultureInfo.InvariantCulture);
            case float number:
                return number.ToString(CultureInfo.InvariantCulture);
            case byte[] bytes:
                return "0x" + ToHex(bytes);
            default:
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    /// <summary>
    /// Created closed, opened here and disposed here on failure, so a half-open connection is never
    /// leaked.
    /// </summary>
    private async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        DbConnection connection = ServerConnections.Create(_settings);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // Disposing here covers both failed and cancelled opens. On success the caller owns
            // the connection and disposes it through its using declaration.
            connection.Dispose();
            throw;
        }
    }

    private static string Describe(Exception exception)
    {
        return exception is OperationCanceledException ? "The request was cancelled." : exception.Message;
    }

    private static void TryCancel(DbCommand command)
    {
        try
        {
            // Runs as a token callback, possibly while a read is in progress; swallowing errors
            // keeps them from surfacing through the caller's Cancel call.
            command.Cancel();
        }
        catch
        {
            // Best effort — the caller's own cancellation already unwinds the read.
        }
    }

    private static int Clamp(int value, int min, int max) => FrameworkPolyfills.Clamp(value, min, max);

    private static string ToHex(byte[] bytes) => FrameworkPolyfills.ToHexString(bytes);

    /// <summary>
    /// Only the lowercased text before the first '(' is compared: decimal(10,2) gives decimal and
    /// true, INT gives int and true, varchar(50) gives varchar and false.
    /// </summary>
    private static bool IsNumericType(string dataType) => dataType.Split('(')[0].ToLowerInvariant() switch
    {
        "int" or "bit" or "bigint" or "double" or "smallint" or "mediumint" or "tinyint" or "decimal"
            or "numeric" or "integer" or "float" or "money" or "real" or "double precision" or "smallmoney" => true,
        _ => false,
    };
}
