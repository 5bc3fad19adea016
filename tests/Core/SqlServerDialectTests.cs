/*
 * Checks, as text, the SQL that LookupQueryBuilder emits for SqlServer, the table-name rules of
 * SqlIdentifier and the connection strings from ServerConnections. Connection strings are parsed
 * back with SqlConnectionStringBuilder or NpgsqlConnectionStringBuilder, so the assertions read
 * typed properties and do not depend on key order or spelling.
 */
using BrareLor.Core;
using Microsoft.Data.SqlClient;
using Npgsql;
using Xunit;

namespace BrareLor.Tests.Core;

/// <summary>
/// SQL Server has no server here, so its SQL and connection string are checked as text.
/// </summary>
public sealed class SqlServerDialectTests
{
    [Fact]
    public void WildcardLookupUsesTopCastAndBangEscape()
    {
        // Spaces around the dot are trimmed and a ']' inside a name is doubled, giving
        // [dbo].[Order]]Lines].
        BuiltQuery built = LookupQueryBuilder.Build(new LookupRequest
        {
            Table = " dbo . [Order]]Lines] ",
            SearchColumn = "Code",
            Columns = new[] { "Code", "Qty]x" },
            MatchMode = LookupMatchMode.StartsWith,
            Value = " 5%_[a! ",
            Limit = 10,
            // The second sort names the same column in other case and is dropped.
            Sorts = new[] { new LookupSort("Qty]x", LookupSortDirection.Descending), new LookupSort("qty]X", LookupSortDirection.Ascending), new LookupSort("Code", LookupSortDirection.Ascending) },
        }, DataSourceKind.SqlServer);

        // TOP (11) is the limit of 10 plus one row for truncation. The search column is cast to
        // nvarchar(max) so LIKE applies to any column type, and ascending sorts are written
        // without ASC.
        Assert.Equal("SELECT TOP (11) [Code], [Qty]]x] FROM [dbo].[Order]]Lines] WHERE CAST([Code] AS nvarchar(max)) LIKE @value ESCAPE '!' ORDER BY [Qty]]x] DESC, [Code]", built.Sql);
        // The value is trimmed, then each of %, _, [ and the escape character ! gets a leading !,
        // and StartsWith appends %. So ' 5%_[a! ' becomes 5!%!_![a!!%.
        Assert.Equal("5!%!_![a!!%", built.Value);
    }

    [Fact]
    public void ExactLookupComparesAsTypedAndClampsTheLimit()
    {
        // Without Columns the query selects *. An exact match uses neither CAST nor escaping, so
        // trimming is the only change to the value.
        BuiltQuery built = LookupQueryBuilder.Build(new LookupRequest { Table = "Items", SearchColumn = "Id", Value = " 50% ", Limit = 10000 }, DataSourceKind.SqlServer);

        // A Limit of 10000 is clamped to 500, and the extra truncation row makes TOP (501).
        Assert.Equal("SELECT TOP (501) * FROM [Items] WHERE [Id] = @value", built.Sql);
        Assert.Equal("50%", built.Value);
    }

    [Fact]
    public void AdvancedQueryMustUseTheValueParameter()
    {
        var request = new LookupRequest { Mode = LookupQueryMode.Advanced, QueryText = "SELECT * FROM t WHERE c = 'x'", Value = " a% " };

        // Query text without a @value parameter throws. The call below shows the check ignores
        // case (@VALUE passes) and that the query text is trimmed too.
        Assert.Throws<InvalidOperationException>(() => LookupQueryBuilder.Build(request, DataSourceKind.SqlServer));
        // Advanced SQL is passed through with the value trimmed but not escaped.
        Assert.Equal(new BuiltQuery("SELECT * FROM t WHERE c = @VALUE", "a%"),
            LookupQueryBuilder.Build(request with { QueryText = " SELECT * FROM t WHERE c = @VALUE " }, DataSourceKind.SqlServer));
    }

    /// <summary>
    /// Refused in turn: three dotted parts, an unclosed bracket, text after a closing bracket, and
    /// a tab inside the name.
    /// </summary>
    [Theory]
    [InlineData("a.b.c")]
    [InlineData("[dbo].[open")]
    [InlineData("[a]b")]
    [InlineData("bad\tname")]
    public void MalformedTableNamesAreRefused(string name)
    {
        Assert.Throws<ArgumentException>(() => SqlIdentifier.QuoteTable(name, DataSourceKind.SqlServer));
    }

    [Fact]
    public void ConnectionStringEncryptsAndClampsTheTimeout()
    {
        var sqlServer = new ConnectionSettings
        {
            Kind = DataSourceKind.SqlServer, Host = "db.local", Port = 0, Database = "Sales",
            User = "reader", Password = "secret", TrustServerCertificate = true, TimeoutSeconds = 500,
        };
        var built = new SqlConnectionStringBuilder(ServerConnections.Build(sqlServer));

        // Port 0 takes the SqlServer default 1433, written after the host as host,port.
        Assert.Equal("db.local,1433", built.DataSource);
        Assert.Equal("Sales", built.InitialCatalog);
        Assert.Equal(("reader", "secret", false), (built.UserID, built.Password, built.IntegratedSecurity));
        Assert.Equal(SqlConnectionEncryptOption.Mandatory, built.Encrypt);
        Assert.True(built.TrustServerCertificate);
        // A timeout of 500 seconds is clamped to 120.
        Assert.Equal(120, built.ConnectTimeout);

        // Windows sign-in drops the stored user; a LocalDB instance keeps its name without a port.
        var local = new SqlConnectionStringBuilder(ServerConnections.Build(sqlServer with { Host = @"(localdb)\MSSQLLocalDB", WindowsAuthentication = true, TimeoutSeconds = 0 }));
        // A timeout of 0 is raised to 1, so the timeout stays within 1 to 120 seconds.
        Assert.Equal((@"(localdb)\MSSQLLocalDB", "", true, 1), (local.DataSource, local.UserID, local.IntegratedSecurity, local.ConnectTimeout));

        // A port above 65535 throws instead of being clamped.
        Assert.Throws<ArgumentOutOfRangeException>(() => ServerConnections.Build(sqlServer with { Port = 70000 }));
        // PostgreSQL verifies the certificate unless it is trusted.
        Assert.Equal(SslMode.VerifyFull, new NpgsqlConnectionStringBuilder(ServerConnections.Build(sqlServer with { Kind = DataSourceKind.PostgreSql, TrustServerCertificate = false })).SslMode);
    }
}
