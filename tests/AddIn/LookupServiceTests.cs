/*
 * Each test saves settings the way the viewer's settings page does, through BrareLorSettings, and
 * then runs LookupService.Run on a freshly loaded AddInSettings, so both sides of settings.ini are
 * exercised against the test database. The constructor and Dispose switch the config folder and
 * the license gate around every test. CreateParts must run before any test that needs rows,
 * because it rebuilds the table with three fixed rows. Tests that skip it either expect no rows or
 * use a table that does not exist.
 */
extern alias addin;

using addin::BrareLor.ExcelAddIn;
using BrareLor.Viewer;
using MySqlConnector;
using Xunit;

namespace BrareLor.Tests.AddIn;

/// <summary>
/// Tests that move settings.ini run alone: the folder is process-wide state.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class SettingsFileCollection
{
    /// <summary>
    /// Used by both the CollectionDefinition and the Collection attributes, so the two must name
    /// the same string for the non-parallel rule to apply.
    /// </summary>
    public const string Name = "settings.ini";
}

/// <summary>
/// The pane's lookup as the add-in runs it: settings.ini written by the viewer, read by
/// AddInSettings, looked up in MariaDB. Under Mono both classes find settings.ini under
/// XDG_CONFIG_HOME, so each test points that at a fresh folder (and a fresh trial).
/// </summary>
[Collection(SettingsFileCollection.Name)]
public sealed class LookupServiceTests : IDisposable
{
    /// <summary>
    /// CreateParts drops and recreates this table on every call, so rows left by an earlier run
    /// never leak into a test.
    /// </summary>
    private const string Table = "addin_parts";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "brarelor-addin-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured when the test is constructed so Dispose can put it back; if it was unset this is
    /// null, and setting null removes the variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public LookupServiceTests()
    {
        Directory.CreateDirectory(_folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        // Invalidated after the folder switch, and again in Dispose after restoring it, so the
        // gate is not left holding the previous folder's state.
        LicenseGate.Invalidate();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        LicenseGate.Invalidate();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void Run_FindsTheRowsUnderTheirLabels()
    {
        CreateParts();
        SaveFromViewer(s =>
        {
            s.LookupTable = Table;
            s.LookupSearchColumn = "code";
            // Code A-1 matches Bolt(4) and Nut(9); sorting qty descending puts Nut|9 before
            // Bolt|4, as asserted below.
            s.LookupSortColumns = "qty:desc";
            s.LookupColumnLabels = "name=Part,qty=Count";
        });

        LookupResultView view = Run("A-1");

        Assert.Equal(LookupPaneState.Results, view.State);
        // The code column has no label, so its header stays "code", while name and qty take Part
        // and Count.
        Assert.Equal(new[] { "code", "Part", "Count" }, view.Headers);
        Assert.Equal(new[] { "A-1|Nut|9", "A-1|Bolt|4" }, view.Rows.Select(r => string.Join("|", r.Values)));
        Assert.False(view.Truncated);
    }

    [Fact]
    public void Run_UsesTheViewersMultilineQueryText()
    {
        CreateParts();
        SaveFromViewer(s =>
        {
            s.LookupQueryMode = "Advanced";
            // The text mixes a -- comment, CRLF, LF and a tab, to check that it reaches the server
            // intact; ORDER BY name gives Bolt then Nut, and B-2's Washer is filtered out by
            // @value.
            s.LookupQueryText = "SELECT name -- one line per part\r\nFROM " + Table + "\n\tWHERE code = @value\nORDER BY name";
        });

        LookupResultView view = Run("A-1");

        Assert.Equal(LookupPaneState.Results, view.State);
        Assert.Equal(new[] { "Bolt", "Nut" }, view.Rows.Select(r => r[0]));
    }

    [Fact]
    public void Run_BlankValue_IsIdle()
    {
        // No settings are saved here, so a whitespace-only value must be settled as Idle before
        // any connection is needed.
        Assert.Equal(LookupPaneState.Idle, Run("   ").State);
    }

    [Fact]
    public void Run_WithoutConnection_AsksForOne()
    {
        // Nothing is saved, so the fresh folder has no connection settings at all.
        LookupResultView view = Run("A-1");

        Assert.Equal(LookupPaneState.Error, view.State);
        Assert.StartsWith("No database is configured yet", view.Message);
    }

    [Fact]
    public void Run_MissingTable_ShowsTheDriversMessage()
    {
        SaveFromViewer(s =>
        {
            s.LookupTable = "addin_no_such_table";
            s.LookupSearchColumn = "code";
        });

        LookupResultView view = Run("A-1");

        Assert.Equal(LookupPaneState.Error, view.State);
        // Only a substring is checked, because the rest of the text comes from the server.
        Assert.Contains("addin_no_such_table' doesn't exist", view.Message);
    }

    [Fact]
    public void ActiveProfile_ChoosesWhatIsLookedUp()
    {
        CreateParts();
        SaveTwoProfiles();
        // With "By code" active, "Bolt" is compared with the code column, which holds only A-1 and
        // B-2, so nothing is found.
        Assert.Equal(LookupPaneState.Empty, Run("Bolt").State);

        // As the pane's profile menu switches.
        AddInSettings settings = AddInSettings.Load();
        settings.ActiveProfile = "By name";
        settings.Save();

        LookupResultView view = Run("Bolt");
        Assert.Equal(LookupPaneState.Results, view.State);
        // The single match is Bolt's row (A-1, Bolt, 4); index 2 is qty.
        Assert.Equal("4", Assert.Single(view.Rows)[2]);
    }

    [Fact]
    public void SaveColumnColors_PatchesThatProfileForTheViewer()
    {
        SaveTwoProfiles();

        // The profile name is given in a different case than the saved "By name", which this
        // expects to patch anyway.
        AddInSettings.SaveColumnColors("by NAME", "name=sky");

        BrareLorSettings read = BrareLorSettings.Load();
        Assert.Equal(new[] { "By code:", "By name:name=sky" }, read.Profiles.Select(p => p.Name + ":" + p.ColumnColors));
        Assert.Equal("By code", read.ActiveProfile);
        // The other profile, the active profile and the password all survive, so the patch
        // rewrites only that profile's colours.
        Assert.Equal(TestDatabases.MySql.Password, read.ConnectionPassword);
    }

    /// <summary>
    /// Settings are loaded on every call, so a change saved between two runs is seen by the second.
    /// </summary>
    private static LookupResultView Run(string value) =>
        LookupService.Run(value, AddInSettings.Load(), CancellationToken.None);

    private static void SaveTwoProfiles() => SaveFromViewer(s =>
    {
        s.Profiles.Add(new BrareLor.Viewer.LookupProfileEntry { Name = "By code", Table = Table, SearchColumn = "code" });
        s.Profiles.Add(new BrareLor.Viewer.LookupProfileEntry { Name = "By name", Table = Table, SearchColumn = "name" });
        s.ActiveProfile = "By code";
    });

    /// <summary>The viewer's settings with the test server as the connection, saved as the settings page does.</summary>
    private static void SaveFromViewer(Action<BrareLorSettings> lookup)
    {
        var server = TestDatabases.MySql;
        var settings = BrareLorSettings.Load();
        settings.ConnectionHost = server.Host;
        settings.ConnectionPort = server.Port;
        settings.ConnectionUser = server.User;
        settings.ConnectionPassword = server.Password;
        settings.ConnectionDatabase = server.Database;
        lookup(settings);
        settings.Save();
    }

    private static void CreateParts()
    {
        var server = TestDatabases.MySql;
        using var connection = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = server.Host, Port = (uint)server.Port, UserID = server.User, Password = server.Password, Database = server.Database,
        }.ConnectionString);
        connection.Open();
        // Dropping first keeps the table at exactly these three rows whatever an earlier test or
        // run left behind.
        Execute(connection, "DROP TABLE IF EXISTS " + Table);
        Execute(connection, "CREATE TABLE " + Table + " (code VARCHAR(20) NOT NULL, name VARCHAR(40) NOT NULL, qty INT NOT NULL)");
        foreach (var (code, name, qty) in new[] { ("A-1", "Bolt", 4), ("A-1", "Nut", 9), ("B-2", "Washer", 1) })
        {
            // Values go in as parameters; only the constant table name is concatenated into the
            // SQL.
            Execute(connection, "INSERT INTO " + Table + " (code, name, qty) VALUES (@code, @name, @qty)",
                ("@code", code), ("@name", name), ("@qty", qty));
        }
    }

    private static void Execute(MySqlConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }
}
