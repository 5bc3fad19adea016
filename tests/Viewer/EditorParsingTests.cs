/*
 * Pins the LookupEditorState helpers that turn the stored column, sort and label strings into
 * lists and join them back.
 */
using BrareLor.Viewer;
using Xunit;

namespace BrareLor.Tests.Viewer;

/// <summary>
/// The stored column, sort and label lists behind the lookup editor.
/// </summary>
public sealed class EditorParsingTests
{
    [Fact]
    public void SplitColumns_DropsBlanksAndCaseRepeats_StarIsAll()
    {
        // Names are trimmed, blanks are skipped, and a repeat that differs only in case is
        // dropped, keeping the first spelling. A lone * means all columns and gives an empty list,
        // and joining only blanks gives * back.
        Assert.Equal(new[] { "Name", "qty" }, LookupEditorState.SplitColumns(" Name, ,name,qty "));
        Assert.Empty(LookupEditorState.SplitColumns(" * "));
        Assert.Equal("*", LookupEditorState.JoinColumns(new[] { " ", "" }));
    }

    [Fact]
    public void ParseSorts_SplitsAtLastColon_UnknownDirectionIsAscending()
    {
        // Each entry splits at its last colon, so a:b:DESC is column a:b descending, and an
        // unknown direction such as down reads as ascending. A:B:asc repeats a:b in other case and
        // is dropped.
        Assert.Equal(
            new[] { ("a:b", true), (":c", false), ("d", false) },
            LookupEditorState.ParseSorts("a:b:DESC, :c, d:down, A:B:asc"));
        Assert.Equal("a:b:desc,:c:asc,d:asc", LookupEditorState.JoinSorts(LookupEditorState.ParseSorts("a:b:desc,:c,d")));
    }

    [Fact]
    public void ParseLabels_SplitsAtFirstEquals_SkipsSelfAndBlank_LastRepeatWins()
    {
        // Entries split at the first '=', so a=b=c maps a to b=c. x=x (label equal to its name),
        // y= and =z are skipped. Q then q keeps the first key but the last value.
        Dictionary<string, string> labels = LookupEditorState.ParseLabels("a=b=c, x=x, y=, =z, Q=1, q=2");

        Assert.Equal(new[] { "a", "Q" }, labels.Keys);
        Assert.Equal(("b=c", "2"), (labels["a"], labels["q"]));
        // Join removes '=' and ',' from labels, skips a label equal to its name, and drops the
        // case repeat A.
        Assert.Equal("a=bc", LookupEditorState.JoinLabels(new[] { ("a", "b=,c"), ("x", "x"), ("A", "again") }));
    }
}
