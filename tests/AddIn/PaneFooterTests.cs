/*
 * Checks PaneFooterText on hand-built results: NumberRows numbers rows from 1, the left footer
 * joins cell, record count and source, the right joins elapsed time and a limit warning when
 * truncated, and error or empty results shorten or blank them.
 */
extern alias addin;

using addin::BrareLor.ExcelAddIn;
using Xunit;

namespace BrareLor.Tests.AddIn;

public sealed class PaneFooterTests
{
    [Fact]
    public void Footer_CountsTheRowsAndWarnsAtTheLimit()
    {
        var rows = new List<LookupRowView> { new(new List<string> { "x" }) };
        LookupResultView one = LookupResultView.Success("A17", new List<string> { "Code" }, rows, truncated: true);
        one.Elapsed = TimeSpan.FromMilliseconds(42);

        PaneFooterText.NumberRows(one.Rows);

        Assert.Equal(1, rows[0].DisplayIndex);
        Assert.Equal("A17   ·   1 record   ·   live DB", PaneFooterText.BuildFooterLeft(one));
        Assert.Equal("42 ms   ·   result limit reached", PaneFooterText.BuildFooterRight(one));
        Assert.Equal("A17   ·   lookup failed", PaneFooterText.BuildFooterLeft(LookupResultView.Error("A17", "down")));
        Assert.Equal(string.Empty, PaneFooterText.BuildFooterRight(LookupResultView.Empty("A17")));
    }
}
