/*
 * Runs the data sources from LookupDataSourceFactory against three live servers and checks
 * lookups, schema listing and connection tests end to end. Each theory takes its kind from
 * Servers, gets settings through Settings, and passes identifiers through Name so the same request
 * fits Firebird's upper-case catalog. Request builds one simple-mode lookup on items.code, and
 * tests vary it with 'with' expressions instead of writing new requests. The asserted rows depend
 * on the data seeded into the test schema.
 */
using BrareLor.Core;
using Xunit;

namespace BrareLor.Tests.Core;

/// <summary>
/// Lookups against the local MariaDB, PostgreSQL and Firebird that tests/databases.sh starts and
/// loads from tests/db/.
/// </summary>
public sealed class ServerLookupTests
{
    /// <summary>
    /// SqlServer is left out because no server of that kind runs here.
    /// </summary>
    public static TheoryData<DataSourceKind> Servers => new() { DataSourceKind.MySql, DataSourceKind.PostgreSql, DataSourceKind.Firebird };

    /// <summary>
    /// Any kind other than MySql and PostgreSql, including SqlServer, gets the Firebird settings,
    /// so only the kinds from Servers should be passed.
    /// </summary>
    private static ConnectionSettings Settings(DataSourceKind kind) => kind switch
    {
        DataSourceKind.MySql => TestDatabases.MySql,
        DataSourceKind.PostgreSql => TestDatabases.PostgreSql,
        _ => TestDatabases.Firebird,
    };

    // Firebird keeps the schema's unquoted names in upper case.
    private static string Name(DataSourceKind kind, string name) => kind == DataSourceKind.Firebird ? name.ToUpperInvariant() : name;

    /// <summary>
    /// Sorting on code in descending order fixes the row order that the Contains and StartsWith
    /// assertions rely on.
    /// </summary>
    private static LookupRequest Request(DataSourceKind kind, LookupMatchMode match, string value) => new()
    {
        Table = Name(kind, "items"),
        SearchColumn = Name(kind, "code"),
        Columns = new[] { Name(kind, "code") },
        MatchMode = match,
        Value = value,
        Sorts = new[] { new LookupSort(Name(kind, "code"), LookupSortDirection.Descending) },
    };

    /// <summary>
    /// Each call creates a new data source from fresh settings.
    /// </summary>
    private static Task<LookupResult> Lookup(DataSourceKind kind, LookupRequest request) =>
        LookupDataSourceFactory.Create(Settings(kind)).LookupAsync(request);

    /// <summary>
    /// Takes the first cell of each row, which is code because Request selects only that column.
    /// </summary>
    private static string[] Codes(LookupResult result) => result.Rows.Select(row => row[0]).ToArray();

    [Theory]
    [MemberData(nameof(Servers))]
    public async Task LooksUpTheCellValue(DataSourceKind kind)
    {
        // Empty Columns selects every column, and the value is trimmed before matching, so ' B-200
        // ' finds the single B-200 row.
        LookupResult result = await Lookup(kind, Request(kind, LookupMatchMode.Exact, " B-200 ") with { Columns = Array.Empty<string>() });

        // Columns come back in table order and in the server's stored case, hence Name on each
        // expected name.
        Assert.Equal(new[] { "id", "code", "name", "price" }.Select(column => Name(kind, column)), result.Columns);
        Assert.Equal(new[] { "3", "B-200", "Washer", "0.15" }, Assert.Single(result.Rows));
        Assert.False(result.Truncated);
    }

    [Theory]
    [MemberData(nameof(Servers))]
    public async Task SimpleModeMatchesSortsAndLimits(DataSourceKind kind)
    {
        // Exactly the limit is not truncated; one row more is.
        LookupResult contains = await Lookup(kind, Request(kind, LookupMatchMode.Contains, "-10") with { Limit = 2 });
        Assert.Equal(new[] { "A-101", "A-100" }, Codes(contains));
        Assert.False(contains.Truncated);

        // Limit 1 with several A- codes returns one row and sets Truncated. As the SqlServer TOP
        // (limit + 1) output shows, one extra row is fetched only to detect this.
        LookupResult startsWith = await Lookup(kind, Request(kind, LookupMatchMode.StartsWith, "A-") with { Limit = 1 });
        Assert.Equal(new[] { "A-101" }, Codes(startsWith));
        Assert.True(startsWith.Truncated);

        // An exact match compares a numeric column as typed, although the value is text.
        LookupResult number = await Lookup(kind, Request(kind, LookupMatchMode.Exact, "3") with { SearchColumn = Name(kind, "id") });
        Assert.Equal(new[] { "B-200" }, Codes(number));
    }

    [Theory]
    [MemberData(nameof(Servers))]
    public async Task LikeWildcardsInTheValueMatchLiterally(DataSourceKind kind)
    {
        // % and _ in the value are escaped before LIKE. So '50%' matches only the code holding a
        // literal percent sign, and 'A_' does not match A-100 or A-101.
        Assert.Equal(new[] { "50%" }, Codes(await Lookup(kind, Request(kind, LookupMatchMode.Contains, "50%"))));
        Assert.Equal(new[] { "A_1" }, Codes(await Lookup(kind, Request(kind, LookupMatchMode.StartsWith, "A_"))));
    }

    [Theory]
    [MemberData(nameof(Servers))]
    public async Task AdvancedModeBindsTheValue(DataSourceKind kind)
    {
        // Advanced mode runs the text as written and binds @value as a parameter. The literal
        // 'B-200' branch adds Washer, and ORDER BY id puts Nut first.
        LookupResult result = await Lookup(kind, new LookupRequest
        {
            Mode = LookupQueryMode.Advanced,
            QueryText = "SELECT name, price FROM items WHERE code = @value OR code = 'B-200' ORDER BY id",
            Value = "A-101",
        });

        // The SQL names the columns in lower case, but Firebird reports them in upper case, hence
        // Name.
        Assert.Equal(new[] { Name(kind, "name"), Name(kind, "price") }, result.Columns);
        Assert.Equal(new[] { new[] { "Nut", "0.25" }, new[] { "Washer", "0.15" } }, result.Rows);
    }

    [Theory]
    [MemberData(nameof(Servers))]
    public async Task ListsTablesAndViewsAndMarksNumericColumns(DataSourceKind kind)
    {
        // GetTablesAsync lists views as well as tables and flags them with IsView.
        ILookupDataSource source = LookupDataSourceFactory.Create(Settings(kind));
        IReadOnlyList<TableInfo> tables = await source.GetTablesAsync();

        // PostgreSQL names come back schema-qualified and quoted, ready for GetColumnsAsync.
        string Listed(string name) => kind == DataSourceKind.PostgreSql ? "\"public\".\"" + name + "\"" : Name(kind, name);
        // Single also checks that each name appears exactly once in the listing.
        Assert.True(tables.Single(table => table.Name == Listed("item_codes")).IsView);
        TableInfo items = tables.Single(table => table.Name == Listed("items"));
        Assert.False(items.IsView);

        // The listed name is passed back unchanged, so GetColumnsAsync must accept the form
        // GetTablesAsync produces. Names are lower-cased before comparing, so Firebird's upper
        // case does not matter.
        IReadOnlyList<ColumnInfo> columns = await source.GetColumnsAsync(items.Name);
        Assert.Equal(new[] { "id:True", "code:False", "name:False", "price:True" },
            columns.Select(column => column.Name.ToLowerInvariant() + ":" + column.IsNumeric));
    }

    [Theory]
    [MemberData(nameof(Servers))]
    public async Task ConnectionTestReportsTheServerVersion(DataSourceKind kind)
    {
        // A successful test must fill ServerVersion and repeat it inside Message.
        ConnectionTestResult result = await LookupDataSourceFactory.Create(Settings(kind)).TestConnectionAsync();

        Assert.True(result.Succeeded, result.Message);
        Assert.False(string.IsNullOrWhiteSpace(result.ServerVersion));
        Assert.Contains(result.ServerVersion!, result.Message);
    }

    /// <summary>
    /// MySql and Firebird map the refusal to one shared sentence, while the PostgreSql row expects
    /// the server's own error wording to come through.
    /// </summary>
    [Theory]
    [InlineData(DataSourceKind.MySql, "The server refused the user name or password.")]
    [InlineData(DataSourceKind.PostgreSql, "password authentication failed")]
    [InlineData(DataSourceKind.Firebird, "The server refused the user name or password.")]
    public async Task WrongPasswordIsAFailedResult(DataSourceKind kind, string message)
    {
        // Only the password differs from the working settings, so this failure comes from
        // authentication alone.
        ConnectionTestResult result = await LookupDataSourceFactory.Create(Settings(kind) with { Password = "wrong" }).TestConnectionAsync();

        Assert.False(result.Succeeded);
        Assert.Contains(message, result.Message);
    }
}
