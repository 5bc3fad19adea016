/*
 * These tests check what the viewer start depends on. Argument parsing must pick mode, profile,
 * value and owner window out of a flag list. Collected diagnostics text must carry the assembly
 * version and earlier entries in the order they were written. A chosen column must raise change
 * notices for the derived properties its settings row shows.
 */
using BrareLor.Viewer;
using Xunit;

namespace BrareLor.Tests.Viewer;

/// <summary>
/// What the viewer's start and its windows rest on: the parsed arguments, the diagnostics text and
/// the chosen-column rows the settings list binds to.
/// </summary>
public sealed class ViewerStartTests
{
    [Fact]
    public void Parse_ReadsTheSettingsStartOfResultWindow()
    {
        ViewerLaunchOptions settings = ViewerLaunchOptions.Parse(new[] { "--settings", "--profile", "Open \"orders\"" });
        // The test expects the later mode flag to win, the first loose argument to become the
        // value, and a non-numeric owner to leave OwnerWindow at 0.
        ViewerLaunchOptions lookup = ViewerLaunchOptions.Parse(new[] { "A-1", "B-2", "--owner", "x1", "--about", "--license" });

        Assert.Equal(("settings", "Open \"orders\"", ""), (settings.Mode, settings.Profile, settings.Value));
        Assert.Equal(("license", "A-1", 0L), (lookup.Mode, lookup.Value, lookup.OwnerWindow));
    }

    [Fact]
    public void Collect_HoldsVersionAndEarlierLines()
    {
        // The log is static and shared across tests, so a unique marker keeps other tests' lines
        // from matching.
        string marker = Guid.NewGuid().ToString("N");
        DiagnosticLog.Write(LogLevel.Warning, "first " + marker);
        DiagnosticLog.Error("second " + marker, new InvalidOperationException("inner " + marker));

        string text = DiagnosticLog.Collect();

        Assert.Contains("Version: " + typeof(DiagnosticLog).Assembly.GetName().Version, text);
        Assert.Contains("Warning first " + marker, text);
        Assert.Contains("inner " + marker, text);
        Assert.True(text.IndexOf("first " + marker) < text.IndexOf("second " + marker));
    }

    [Fact]
    public void ChosenColumn_AnnouncesWhatItsRowShows()
    {
        var column = new ChosenColumn("qty");
        var changed = new List<string>();
        column.PropertyChanged += (_, e) => changed.Add(e.PropertyName!);

        // Level 2 plus descending yields "▼ 2", and SortMark is announced once for each of the two
        // changes. RowText is likewise announced twice: once for the relabel and once for entering
        // edit mode.
        column.SortLevel = 2;
        column.SortDescending = true;
        column.Label = "Count";
        string renamed = column.RowText;
        // While editing, RowText drops the arrow and label and shows only the column name.
        column.IsEditing = true;

        Assert.Equal(("▼ 2", "qty → Count", "qty"), (column.SortMark, renamed, column.RowText));
        Assert.Contains("IsSorted", changed);
        Assert.Equal(2, changed.Count(n => n == "SortMark"));
        Assert.Equal(2, changed.Count(n => n == "RowText"));
        // Setting the label back to the column name counts as not renamed.
        column.Label = "qty";
        Assert.False(column.IsRenamed);
    }
}
