/*
 * Saves a BrareLorSettings to settings.ini and loads it back, checking which values survive, which
 * are hidden on disk and which are repaired. The constructor points XDG_CONFIG_HOME at a new
 * temporary folder and Dispose restores it, so SettingsPath resolves inside that folder during the
 * test. The variable is process-wide, which is why the collection runs these tests on their own.
 * Stored list strings are checked through the LookupEditorState parsers.
 */
using BrareLor.ExcelAddIn;
using BrareLor.Viewer;
using Xunit;

namespace BrareLor.Tests.Viewer;

/// <summary>
/// settings.ini as the viewer saves and loads it. Under Mono the file sits under XDG_CONFIG_HOME,
/// which each test points at a fresh folder; "settings.ini" is the collection that runs such
/// tests alone.
/// </summary>
[Collection("settings.ini")]
public sealed class SettingsFileTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "brarelor-viewer-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor changes it, so Dispose can put back whatever was set,
    /// including null.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsFileTests()
    {
        Directory.CreateDirectory(_folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void SaveThenLoad_KeepsConnectionsLookupsAndPassword()
    {
        // The active connection fields repeat the Stock entry in the Connections list.
        var settings = new BrareLorSettings
        {
            ActiveConnectionName = "Stock",
            DataSourceKind = "PostgreSQL",
            ConnectionHost = "127.0.0.1",
            ConnectionPort = 5432,
            ConnectionDatabase = "stock",
            ConnectionUser = "reader",
            ConnectionPassword = "pa=ss;word",
            ActiveProfile = "Orders",
        };
        settings.Connections.Add(new ConnectionEntry { Name = "Stock", Kind = "PostgreSQL", Host = "127.0.0.1", Port = 5432, Database = "stock", User = "reader", Password = "pa=ss;word" });
        settings.Connections.Add(new ConnectionEntry { Name = "Archive", Kind = "Firebird", Host = "127.0.0.1", Port = 3050, Database = "/data/archive.fdb" });
        settings.Profiles.Add(new LookupProfileEntry { Name = "Parts", Table = "parts", SearchColumn = "code", ConnectionName = "Stock" });
        settings.Profiles.Add(new LookupProfileEntry
        {
            Name = "Orders",
            Table = "orders",
            SearchColumn = "order_no",
            DisplayColumns = "order_no, customer, total",
            SortColumns = "total:desc,customer:asc",
            ColumnLabels = "customer=Client,total=Sum",
            MatchMode = "StartsWith",
            ConnectionName = "Archive",
        });

        settings.Save();
        // Load reads the same SettingsPath that Save wrote, inside the temporary XDG_CONFIG_HOME.
        BrareLorSettings loaded = BrareLorSettings.Load();

        // The password line on disk does not hold the plain text, yet Load returns it.
        Assert.DoesNotContain("pa=ss;word", File.ReadAllLines(BrareLorSettings.SettingsPath).Single(l => l.StartsWith("ConnectionPassword=")));
        Assert.Equal("pa=ss;word", loaded.ConnectionPassword);
        Assert.Equal("Stock", loaded.ActiveConnectionName);
        Assert.Equal(("PostgreSQL", 5432, "stock", "reader"), (loaded.DataSourceKind, loaded.ConnectionPort, loaded.ConnectionDatabase, loaded.ConnectionUser));
        // Stock gets its password back, and Archive's unset password comes back empty.
        Assert.Equal(new[] { "Stock|pa=ss;word", "Archive|" }, loaded.Connections.Select(c => c.Name + "|" + c.Password));
        Assert.Equal("/data/archive.fdb", loaded.Connections[1].Database);
        // The saved active profile name is found among the loaded profiles.
        Assert.Equal("Orders", LookupEditorState.ResolveActiveProfileName(loaded.ActiveProfile, loaded.Profiles));
        LookupProfileEntry orders = loaded.Profiles.Single(p => p.Name == "Orders");
        Assert.Equal(new[] { "order_no", "customer", "total" }, LookupEditorState.SplitColumns(orders.DisplayColumns));
        // total:desc parses as descending (true) and customer:asc as ascending (false).
        Assert.Equal(new[] { ("total", true), ("customer", false) }, LookupEditorState.ParseSorts(orders.SortColumns));
        Assert.Equal("Client", LookupEditorState.ParseLabels(orders.ColumnLabels)["customer"]);
        Assert.Equal(("order_no", "StartsWith", "Archive"), (orders.SearchColumn, orders.MatchMode, orders.ConnectionName));
    }

    [Fact]
    public void Save_KeepsForeignKeysAndDropsStaleListLines()
    {
        // The folder must exist before the file can be written by hand.
        Directory.CreateDirectory(BrareLorSettings.SettingsDirectory);
        // The file mixes a key Save does not own (LicenseNag), list lines under old-style keys
        // (Profile5, Connection.9), and a LookupLimit that Save will overwrite.
        File.WriteAllLines(BrareLorSettings.SettingsPath, new[]
        {
            "LicenseNag=Off",
            "Profile5=name=Gone",
            "Connection.9=name=Gone",
            "LookupLimit=20",
        });

        // Settings with empty lists and an out-of-range limit of 900 are saved over that file.
        new BrareLorSettings { LookupLimit = 900 }.Save();
        string[] lines = File.ReadAllLines(BrareLorSettings.SettingsPath);
        BrareLorSettings loaded = BrareLorSettings.Load();

        // A key Save does not own is copied through.
        Assert.Contains("LicenseNag=Off", lines);
        // The limit of 900 is clamped to 500.
        Assert.Equal(500, loaded.LookupLimit);
        // Neither old list line yields a profile or connection after the save.
        Assert.Empty(loaded.Profiles);
        Assert.Empty(loaded.Connections);
    }
}
