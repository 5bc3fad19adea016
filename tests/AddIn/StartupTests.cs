extern alias addin;

using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml.Linq;
using addin::BrareLor.ExcelAddIn;
using BrareLor.Core;
using BrareLor.ExcelHost;
using Xunit;

namespace BrareLor.Tests.AddIn;

/// <summary>
/// The add-in as the stand-in Excel host starts it, with settings.ini and the trial in a fresh
/// XDG_CONFIG_HOME folder. Its start is WinForms, so under Mono these need an X display
/// (xvfb-run), and they run on one UI thread, as in Excel.
/// </summary>
[Collection(SettingsFileCollection.Name)]
public sealed class StartupTests : IDisposable
{
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();
    /// <summary>Excel's menus for a plain cell and for a cell in a table.</summary>
    private static readonly string[] CellMenus = { "Cell", "List Range Popup" };
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "brarelor-start-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private AddInHost? _host;

    public StartupTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        Directory.CreateDirectory(AddInSettings.SettingsDirectory);
        LicenseGate.Invalidate();
    }

    public void Dispose()
    {
        if (_host != null)
            OnUiThread(_host.Stop);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        LicenseGate.Invalidate();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void Startup_AddsOneEntryToEachCellMenu_AndShutdownRemovesThem() => OnUiThread(() =>
    {
        AddInHost host = Start();
        // Applied again when the settings window closes: still one entry in each.
        Globals.ThisAddIn.ApplyContextMenuSettings();
        foreach (string menu in CellMenus)
            Assert.Equal(new[] { "Open in BrareLor" }, host.MenuEntries(menu).Select(e => e.Caption));

        host.Stop();
        _host = null;

        Assert.All(CellMenus, menu => Assert.Empty(host.MenuEntries(menu)));
    });

    /// <summary>The settings window saves by replacing the file, which the add-in must still see.</summary>
    [Fact]
    public void SettingsSavedWhileExcelRuns_AreApplied() => OnUiThread(() =>
    {
        AddInHost host = Start();
        // Settings can't open under Mono, but opening it starts the watcher first.
        AnswerMessage(AddInActions.OpenSettings, "OK");
        BrareLor.Viewer.BrareLorSettings settings = BrareLor.Viewer.BrareLorSettings.Load();
        settings.ShowContextMenuItem = false;
        settings.HomeTabLookupLabel = "Find part";

        settings.Save();

        Assert.True(PumpUntil(() => host.MenuEntries("Cell").Count == 0));
        Assert.Contains("buttonLookupCellHome", host.Ribbon.UI.Invalidated);
    });

    [Fact]
    public void Startup_WithTheMenuEntryOff_AddsNone() => OnUiThread(() =>
    {
        Assert.Empty(Start("ShowContextMenuItem=False").MenuEntries("Cell"));
    });

    [Fact]
    public void Ribbon_HasEachCallbackAsOfficeCallsIt_AndTheHomeButtonFollowsSettings()
    {
        RibbonCallbacks ribbon = new RibbonCallbacks(new BrareLorRibbon());
        XElement home = ribbon.Button("buttonLookupCellHome");

        Assert.All(ribbon.Callbacks, callback => Assert.NotNull(ribbon.Find(callback)));
        Assert.False(ribbon.Visible(home));
        Assert.Equal("Lookup", ribbon.Label(home));

        File.WriteAllLines(AddInSettings.SettingsPath, new[] { "ShowLookupOnHomeTab=True", "HomeTabLookupLabel=Find part" });

        Assert.True(ribbon.Visible(home));
        Assert.Equal("Find part", ribbon.Label(home));
    }

    [Fact]
    public void WriteValue_FillsTheEmptyActiveCellDuringTheTrial() => OnUiThread(() =>
    {
        AddInHost host = Start();
        host.Excel.Select(2, 3);

        AddInActions.WriteValueToActiveCell("P-100");

        Assert.Equal("P-100", host.Excel.Cell(2, 3).Value2);
    });

    [Fact]
    public void WriteValue_OnceTheTrialHasEnded_ShowsTheGatesMessageInstead() => OnUiThread(() =>
    {
        DateTime started = DateTime.UtcNow.AddDays(-LicenseManager.TrialDays - 1);
        File.WriteAllText(Path.Combine(AddInSettings.SettingsDirectory, "trial.dat"), started.ToString("o", CultureInfo.InvariantCulture));
        AddInHost host = Start();

        string? shown = AnswerMessage(() => AddInActions.WriteValueToActiveCell("P-100"), "OK");

        Assert.Equal("Trial expired.", shown);
        Assert.Null(host.Excel.ActiveCell.Value2);
    });

    /// <summary>The result window's side of the pipe, as ResultWindow.WriteToSheet writes it.</summary>
    [Fact]
    public void AValueSentByTheResultWindow_IsWrittenToTheActiveCell() => OnUiThread(() =>
    {
        AddInHost host = Start();
        host.Excel.Select(4, 1);
        string sid;
        try { sid = WindowsIdentity.GetCurrent().User?.Value ?? "default"; }
        catch (NotImplementedException) { sid = "default"; }

        using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "BrareLorPro.WriteToSheet." + sid, PipeDirection.Out))
        {
            pipe.Connect(2000);
            using StreamWriter writer = new StreamWriter(pipe);
            // A multi-line text cell from the result is still one value.
            writer.WriteLine("P-7\r\nRack 4");
        }

        // Split in two, the second line would ask "Replace?".
        Assert.Null(AnswerMessage(() => PumpUntil(() => host.Excel.Cell(4, 1).Value2 != null), "No"));
        Assert.Equal("P-7\r\nRack 4", host.Excel.Cell(4, 1).Value2);
    });

    [Fact]
    public void CellHighlight_OutlinesTheSelectedCell() => OnUiThread(() =>
    {
        AddInHost host = Start("HighlightSelectedCell=True");

        host.Excel.Select(3, 3);

        // C3 in the stand-in grid: two 64 x 20 pixel cells in from the corner.
        Rectangle c3 = new Rectangle(128, 40, 64, 20);
        Assert.True(PumpUntil(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Bounds == c3)));
    });

    private AddInHost Start(params string[] settings)
    {
        File.WriteAllLines(AddInSettings.SettingsPath, settings);
        // Excel loads an add-in once per process and VSTO's Globals keep it; each test is a new start.
        foreach (string field in new[] { "_ThisAddIn", "_factory" })
            typeof(Globals).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        _host = new AddInHost(typeof(ThisAddIn).Assembly);
        _host.Start();
        return _host;
    }

    /// <summary>Reads the message the action shows and answers it as the user would.</summary>
    private static string? AnswerMessage(Action action, string button)
    {
        string? shown = null;
        using System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            Form? dialog = Messages.Open();
            if (dialog == null)
                return;
            shown = Messages.Text(dialog);
            Messages.Answer(dialog, button);
        };
        timer.Start();
        action();
        return shown;
    }

    private static bool PumpUntil(Func<bool> done)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }

    private static void OnUiThread(Action test)
    {
        ExceptionDispatchInfo? failure = null;
        using ManualResetEventSlim finished = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { test(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally { finished.Set(); }
        });
        finished.Wait();
        failure?.Throw();
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        BlockingCollection<Action> work = new BlockingCollection<Action>();
        Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }
}
