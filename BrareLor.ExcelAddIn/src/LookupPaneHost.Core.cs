/*
 * Turns selection changes into debounced lookups. RequestLookup stores the trimmed value and
 * restarts a timer whose tick, in the other half of the class, runs the lookup; an empty value
 * clears the pane at once. A second timer rechecks the license while the control is visible. Pane
 * buttons are routed to a forced refresh, a sheet write, the expanded window and settings.
 * Shutdown and disposal set a flag that makes EnforceLicense fail, which blocks later lookups.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Timer = System.Windows.Forms.Timer;

namespace BrareLor.ExcelAddIn;

// Hosts LookupPaneControl (WPF) inside the Excel taskpane. Owns the debounce timer, the
// in-flight cancellation token, the background lookup task, and marshalling back to the
// UI thread.
internal sealed partial class LookupPaneHost : UserControl
{
    /// <summary>
    /// Each selection change restarts this wait, so a quick sweep across many cells ends in a
    /// single lookup.
    /// </summary>
    private const int DebounceMilliseconds = 300;

    private readonly ElementHost _elementHost;
    private readonly LookupPaneControl _pane = new LookupPaneControl();
    private readonly Timer _debounce = new Timer();
    private readonly Timer _licenseTimer = new Timer();
    /// <summary>
    /// Last license message shown; EnforceLicense compares against it so the same error is not
    /// reapplied on every check.
    /// </summary>
    private string _licenseMessage = string.Empty;
    /// <summary>
    /// Serializes replacing and cancelling _inFlight.
    /// </summary>
    private readonly object _gate = new object();

    /// <summary>
    /// Value waiting for the timer, as opposed to _currentValue, the value last sent to lookup or
    /// cleared.
    /// </summary>
    private string _pendingValue = string.Empty;
    private string _currentValue = string.Empty;
    /// <summary>
    /// Source for the running lookup; null when none is running.
    /// </summary>
    private CancellationTokenSource _inFlight;
    /// <summary>
    /// Once true, EnforceLicense returns false and RunOnUiThread drops results, so no new lookup
    /// starts or publishes.
    /// </summary>
    private bool _disposedHost;
    /// <summary>
    /// Keeps the teardown below to a single run.
    /// </summary>
    private bool _resourcesDisposed;

    public LookupPaneHost()
    {
        Size = new Size(420, 160);
        MinimumSize = new Size(220, 90);
        Dock = DockStyle.Fill;

        _elementHost = new ElementHost
        {
            Dock = DockStyle.Fill,
            Child = _pane
        };
        Controls.Add(_elementHost);

        _debounce.Interval = DebounceMilliseconds;
        _debounce.Tick += OnDebounceElapsed;

        // A 15000 ms interval rechecks the license every 15 seconds, but only while the pane is
        // visible.
        _licenseTimer.Interval = 15000;
        _licenseTimer.Tick += (_, __) =>
        {
            if (Visible)
            {
                EnforceLicense();
            }
        };
        _licenseTimer.Start();

        _pane.PreferredWidthChanged += (_, e) => PreferredWidthChanged?.Invoke(this, e);
        // force: true re-runs the lookup even when the value and its results are unchanged.
        _pane.RefreshRequested += (_, __) => Refresh(_currentValue, force: true);
        _pane.WriteToSheetRequested += (_, __) => WriteSelectionToSheet();
        _pane.ExpandRequested += (_, __) => AddInActions.OpenLookupWindow(_currentValue);
        _pane.SettingsRequested += (_, __) => AddInActions.OpenSettings();
    }

    public event EventHandler<PaneWidthEventArgs> PreferredWidthChanged;

    public void ApplyPaneLayout(bool canOffsetTable)
    {
        _pane.ApplyTableLayout(canOffsetTable);
    }

    // Cheap — meant to be called on every selection change.
    public void RequestLookup(string value)
    {
        // On failure EnforceLicense has already stopped the timer, cancelled the lookup and shown
        // the license message.
        if (!EnforceLicense())
        {
            return;
        }

        string trimmed = (value ?? string.Empty).Trim();
        // Compared with the value already looked up, not the pending one; going back to the shown
        // value before the timer fires stops the pending lookup of the cell left behind.
        if (string.Equals(trimmed, _currentValue, StringComparison.Ordinal))
        {
            _debounce.Stop();
            return;
        }

        _pendingValue = trimmed;
        // Stopping before Start makes every change wait the full 300 ms again.
        _debounce.Stop();

        if (trimmed.Length == 0)
        {
            // No need to wait out the debounce for an empty selection.
            CancelInFlight();
            // Clearing this means that selecting the previous cell again is treated as a new
            // value.
            _currentValue = string.Empty;
            _pane.Apply(LookupResultView.Idle());
            return;
        }

        _debounce.Start();
    }

    public void PrepareForExcelShutdown()
    {
        if (_disposedHost)
        {
            return;
        }

        // Set first so that a second call returns at once.
        _disposedHost = true;
        _licenseTimer.Stop();
        _debounce.Stop();
        CancelInFlight();
        _pane.PrepareForExcelShutdown();
    }

    public void PauseWhileHidden()
    {
        if (_disposedHost)
        {
            return;
        }

        _debounce.Stop();
        CancelInFlight();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_resourcesDisposed)
        {
            // Timers stop before cancellation so no tick can start a new lookup mid-teardown; the
            // WPF child is detached before its host is disposed.
            _resourcesDisposed = true;
            _licenseTimer.Stop();
            _licenseTimer.Dispose();
            ShutdownTrace.Step("LookupPaneHost dispose begin");
            _disposedHost = true;
            _debounce.Stop();
            ShutdownTrace.Step("LookupPaneHost debounce stopped");
            _debounce.Dispose();
            CancelInFlight();
            ShutdownTrace.Step("LookupPaneHost lookup cancelled");
            _pane.Dispose();
            ShutdownTrace.Step("LookupPaneHost WPF pane disposed");
            _elementHost.Child = null;
            ShutdownTrace.Step("LookupPaneHost child cleared");
            Controls.Clear();
            ShutdownTrace.Step("LookupPaneHost controls cleared");
            _elementHost.Dispose();
            ShutdownTrace.Step("LookupPaneHost element host disposed");
        }

        base.Dispose(disposing);
        ShutdownTrace.Step("LookupPaneHost dispose complete");
    }
}
