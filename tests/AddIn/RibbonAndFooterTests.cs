extern alias addin;

using System.Xml.Linq;
using addin::BrareLor.ExcelAddIn;
using Xunit;

namespace BrareLor.Tests.AddIn;

public sealed class RibbonAndFooterTests
{
    /// <summary>Office finds each callback by name, so every name in the ribbon XML must be a public method.</summary>
    [Fact]
    public void RibbonXml_CallsOnlyTheRibbonsMethods()
    {
        XDocument ui = XDocument.Parse(new BrareLorRibbon().GetCustomUI("Microsoft.Excel.Workbook"));
        string[] callbacks = { "onLoad", "loadImage", "onAction", "getVisible", "getLabel" };

        var named = ui.Descendants().Attributes().Where(a => callbacks.Contains(a.Name.LocalName)).Select(a => a.Value).Distinct().ToList();

        Assert.Equal(8, named.Count);
        Assert.All(named, name => Assert.NotNull(typeof(BrareLorRibbon).GetMethod(name)));
        Assert.Contains(ui.Descendants(), e => (string?)e.Attribute("id") == "buttonLookupCellHome" && e.Attribute("getVisible") != null);
    }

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
