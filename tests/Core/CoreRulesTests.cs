/*
 * Pins the rules that need no server. It covers how LookupDataSourceFactory turns a stored kind
 * spelling, port and charset into usable values, how ConfigurationBundle writes and validates a
 * versioned list of lines, and how SqlFormatter lays out a query. Each test makes one static call
 * and compares the output with a literal, so the tests share no state and can run in any order.
 */
using BrareLor.Core;
using BrareLor.Data;
using Xunit;

namespace BrareLor.Tests.Core;

/// <summary>Stored-setting repairs, the configuration bundle and the SQL formatter.</summary>
public sealed class CoreRulesTests
{
    /// <summary>
    /// Matching ignores case and inner spaces, as the two Firebird rows show, and a null stored
    /// kind falls back to MySql.
    /// </summary>
    [Theory]
    [InlineData("SQL Server", DataSourceKind.SqlServer)]
    [InlineData("Postgre SQL", DataSourceKind.PostgreSql)]
    [InlineData("FIREBIRD", DataSourceKind.Firebird)]
    [InlineData("Fire bird", DataSourceKind.Firebird)]
    [InlineData(null, DataSourceKind.MySql)]
    public void ParseKindReadsStoredSpellings(string? stored, DataSourceKind expected)
    {
        Assert.Equal(expected, LookupDataSourceFactory.ParseKind(stored));
    }

    /// <summary>
    /// The rows pin which stored ports are replaced: 0 under SqlServer becomes 1433, and the MySql
    /// and Firebird defaults swap for each other. A 3306 under PostgreSql and a custom 3307 under
    /// MySql are kept as stored.
    /// </summary>
    [Theory]
    [InlineData(DataSourceKind.PostgreSql, 3306, 3306)]
    [InlineData(DataSourceKind.SqlServer, 0, 1433)]
    [InlineData(DataSourceKind.MySql, 3050, 3306)]
    [InlineData(DataSourceKind.Firebird, 3306, 3050)]
    [InlineData(DataSourceKind.MySql, 3307, 3307)]
    public void ResolvePortRepairsAStalePort(DataSourceKind kind, int stored, int expected)
    {
        Assert.Equal(expected, LookupDataSourceFactory.ResolvePort(kind, stored));
    }

    /// <summary>
    /// The repair depends on the kind: UTF8 under MySql becomes utf8mb4, a padded UTF8MB4 under
    /// Firebird becomes UTF8, and a blank charset becomes UTF8. A charset the kind accepts, such as
    /// latin1 under MySql, passes through.
    /// </summary>
    [Theory]
    [InlineData(DataSourceKind.MySql, "UTF8", "utf8mb4")]
    [InlineData(DataSourceKind.Firebird, " UTF8MB4 ", "UTF8")]
    [InlineData(DataSourceKind.PostgreSql, "  ", "UTF8")]
    [InlineData(DataSourceKind.MySql, "latin1", "latin1")]
    public void ResolveCharsetRepairsAStaleCharset(DataSourceKind kind, string stored, string expected)
    {
        Assert.Equal(expected, LookupDataSourceFactory.ResolveCharset(kind, stored));
    }

    [Fact]
    public void BundleRoundTripsLookupsAndConnections()
    {
        // The blank second profile is dropped on write. The '=' characters inside the kept profile
        // come back intact after the round trip.
        List<string> lines = ConfigurationBundle.Write(new[] { "name=Parts|sql=a=b", " " }, new[] { "Main|MySql" });

        Assert.Equal("BrareLorConfig=1", lines[0]);
        BundleContents contents = ConfigurationBundle.Read(lines);
        Assert.True(contents.IsUsable);
        Assert.Equal(new[] { "name=Parts|sql=a=b" }, contents.Profiles);
        Assert.Equal(new[] { "Main|MySql" }, contents.Connections);
    }

    /// <summary>
    /// One refusal per row: null text is an empty file, text without the header is not a
    /// configuration file, a header of version 2 is a newer version, and a file whose only lookup
    /// line is commented out with '#' is unusable even with an unknown Other line present.
    /// </summary>
    [Theory]
    [InlineData(null, "The file is empty.")]
    [InlineData("Lookup=x", "not a BrareLor configuration file")]
    [InlineData("Lookup=x\nBrareLorConfig=2", "newer version")]
    [InlineData("BrareLorConfig=1\n# Lookup=x\nOther=y", "contains no lookups or connections")]
    public void BundleRefusesUnusableFiles(string? text, string error)
    {
        // The null-conditional Split hands Read a null line list for the null row.
        BundleContents contents = ConfigurationBundle.Read(text?.Split('\n'));

        Assert.False(contents.IsUsable);
        Assert.Contains(error, contents.Error);
    }

    [Fact]
    public void FormatterBreaksClausesAndKeepsLiterals()
    {
        // The comma and the word 'from' inside the string literal, and the commas inside count(*)
        // and f(y, 2), do not start new lines here. The clause keywords and the select-list commas
        // do, and the keywords come out in upper case.
        string formatted = SqlFormatter.Format("select a, count(*) from t left join u on t.id = u.id where x = 'a, from b' and f(y, 2) > 1 order by a");

        // The expected text is written with \n and converted to Environment.NewLine, so the
        // formatter's line ends follow the platform.
        Assert.Equal("SELECT\n    a,\n    count(*)\nFROM\n    t\n    LEFT JOIN u\n    ON t.id = u.id\nWHERE\n    x = 'a, from b'\n    AND f(y, 2) > 1\nORDER BY\n    a"
            .Replace("\n", Environment.NewLine), formatted);
    }
}
