/*
 * Round-trips LookupProfileEntry and ConnectionEntry through Encode and Decode and checks how
 * Decode treats blank, malformed and unknown fields. The encoded form must stay on one line, so
 * the tests compare decoded values and do not depend on the encoded text.
 */
using BrareLor.ExcelAddIn;
using BrareLor.Viewer;
using Xunit;

namespace BrareLor.Tests.Viewer;

/// <summary>
/// One settings line per lookup or connection: fields split by \x1F, key=value inside.
/// </summary>
public sealed class EntryCodecTests
{
    [Fact]
    public void LookupProfile_RoundTripsValuesWithSeparatorsAndEscapes()
    {
        var entry = new LookupProfileEntry
        {
            Name = "Orders = open\u001F",
            QueryMode = "Advanced",
            QueryText = "SELECT * FROM t" + Environment.NewLine + "WHERE a = '\\n' AND b = @value",
            ColumnLabels = "a=A,b=B",
            Limit = 0,
        };

        // The \x1F in Name is removed, not escaped. The real newline and the literal backslash-n
        // in QueryText both come back as they were.
        LookupProfileEntry decoded = LookupProfileEntry.Decode(entry.Encode());

        Assert.DoesNotContain("\n", entry.Encode());
        Assert.Equal("Orders = open", decoded.Name);
        Assert.Equal(entry.QueryText, decoded.QueryText);
        Assert.Equal("a=A,b=B", decoded.ColumnLabels);
        Assert.True(decoded.IsAdvanced);
        // A Limit of 0 is kept and not replaced by the default 50.
        Assert.Equal(0, decoded.Limit);
    }

    [Fact]
    public void LookupProfile_DecodeFillsBlanksWithDefaults()
    {
        // A blank columns field becomes *, a blank mode becomes Simple, and the unparsable limit
        // becomes 50. The unknown and nameless fields are ignored, and the sql text with \t and a
        // trailing backslash is kept literally.
        LookupProfileEntry decoded = LookupProfileEntry.Decode("name=P\u001Fcolumns= \u001Fmode=\u001Flimit=many\u001Funknown=1\u001F=x\u001Fsql=a\\tb\\");

        Assert.Equal(("P", "*", "Simple", 50), (decoded.Name, decoded.DisplayColumns, decoded.QueryMode, decoded.Limit));
        Assert.Equal("a\\tb\\", decoded.QueryText);
    }

    [Fact]
    public void Connection_RoundTripsValuesWithSeparatorsAndFallsBackOnBadFields()
    {
        var entry = new ConnectionEntry
        {
            Name = "Main\u001Fdb",
            Kind = "SqlServer",
            Host = "srv=1",
            Port = 14330,
            Password = "p=w\\d",
            WindowsAuthentication = true,
        };

        ConnectionEntry decoded = ConnectionEntry.Decode(entry.Encode());
        // The blank kind falls back to MySQL with port 3306, 12a fails to parse, and yes is not
        // read as true for windowsAuth.
        ConnectionEntry bad = ConnectionEntry.Decode("name=X\u001Fkind= \u001Fport=12a\u001FwindowsAuth=yes");

        // Name loses the separator character, while '=' and the backslash in Host and Password
        // survive.
        Assert.Equal(("Maindb", "SqlServer", "srv=1", 14330, "p=w\\d"), (decoded.Name, decoded.Kind, decoded.Host, decoded.Port, decoded.Password));
        Assert.True(decoded.WindowsAuthentication);
        // TrustServerCertificate was never set, so it decodes as false.
        Assert.False(decoded.TrustServerCertificate);
        Assert.Equal(("MySQL", 3306, false), (bad.Kind, bad.Port, bad.WindowsAuthentication));
    }
}
