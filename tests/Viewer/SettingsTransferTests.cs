/*
 * Checks that SettingsTransfer.Export writes a bundle that ConfigurationBundle.Read accepts, with
 * no passwords or window layout. ReadConnections returns connections with blank passwords, even
 * when a hand-made bundle carries one.
 */
using BrareLor.Core;
using BrareLor.ExcelAddIn;
using BrareLor.Viewer;
using Xunit;

namespace BrareLor.Tests.Viewer;

/// <summary>
/// The settings window's export and import of lookups and connections as a .clx bundle.
/// </summary>
public sealed class SettingsTransferTests
{
    [Fact]
    public void Export_LeavesOutPasswordAndWindowLayout_ImportReadsTheRestBack()
    {
        var connection = new ConnectionEntry { Name = "Main", Host = "127.0.0.1", Database = "shop", User = "app", Password = "s3cret" };
        var profile = new LookupProfileEntry { Name = "Stock", Table = "products", SearchColumn = "code", ConnectionName = "Main", WindowSize = "800x600", ColumnWidths = "120,80" };

        List<string> lines = SettingsTransfer.Export(new[] { profile }, new[] { connection });
        BundleContents contents = ConfigurationBundle.Read(lines);

        // No line holds the password, the window size or the column widths.
        Assert.DoesNotContain(lines, line => line.Contains("s3cret") || line.Contains("800x600") || line.Contains("120,80"));
        // The caller's entry still holds its password after Export.
        Assert.Equal("s3cret", connection.Password);
        Assert.True(contents.IsUsable);
        ConnectionEntry imported = Assert.Single(SettingsTransfer.ReadConnections(contents));
        Assert.Equal(("Main", "127.0.0.1", "shop", "app", ""), (imported.Name, imported.Host, imported.Database, imported.User, imported.Password));
        // Profiles stay encoded strings in the bundle and are decoded separately.
        Assert.Equal("products", LookupProfileEntry.Decode(Assert.Single(contents.Profiles)).Table);
    }

    [Fact]
    public void Import_DropsAPasswordTheFileCarries()
    {
        var withPassword = new ConnectionEntry { Name = "Main", Host = "db", Database = "shop", Password = "s3cret" };
        // A Connection line is built by hand with the encoded password included.
        BundleContents contents = ConfigurationBundle.Read(new[] { "BrareLorConfig=1", "Connection=" + withPassword.Encode() });

        Assert.Equal(string.Empty, Assert.Single(SettingsTransfer.ReadConnections(contents)).Password);
    }
}
