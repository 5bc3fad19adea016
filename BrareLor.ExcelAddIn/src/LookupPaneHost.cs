/*
 * Runs lookups off the UI thread and hands results back to it. Refresh replaces the cancellation
 * source, shows a searching view and starts LookupService.Run on the thread pool. The
 * continuation, Publish, builds a result or error view and marshals it to the UI thread, where
 * cancelled or stale results are dropped. EnforceLicense gates each action and, on failure, stops
 * the timer, cancels the request and shows the license message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrareLor.ExcelAddIn;

// Hosts LookupPaneControl (WPF) inside the Excel taskpane. Owns the debounce timer, the
// in-flight cancellation token, the background lookup task, and marshalling back to the
// UI thread.
internal sealed partial class LookupPaneHost
{
    private void OnDebounceElapsed(object sender, EventArgs e)
    {
        // Stopped so it fires once per burst; RequestLookup starts it again.
        _debounce.Stop();
        Refresh(_pendingValue, force: false);
    }

    private void Refresh(string value, bool force)
    {
        if (!EnforceLicense())
        {
            return;
        }

        string trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            _currentValue = string.Empty;
            _pane.Apply(LookupResultView.Idle());
            return;
        }

        // No change of value and not a forced retry — keep existing state.
        if (!force && string.Equals(trimmed, _currentValue, StringComparison.Ordinal) && _pane.Current.State == LookupPaneState.Results)
        {
            return;
        }

        // Set before the task starts so Publish can tell whether its value is still current.
        _currentValue = trimmed;

        // Cancels the previous request's token before this request begins.
        CancellationToken token = StartNewRequest();
        // Settings are read once here and passed to the background task.
        AddInSettings settings = AddInSettings.Load();
        DateTime started = DateTime.UtcNow;

        _pane.Apply(LookupResultView.Searching(trimmed));

        // If the token is cancelled before the task starts, it never runs. The continuation uses
        // CancellationToken.None so it always runs and leaves the decision to Publish; it runs on
        // the thread pool, hence RunOnUiThread.
        Task.Factory
            .StartNew(() => LookupService.Run(trimmed, settings, token), token)
            .ContinueWith(
                completed => Publish(completed, trimmed, started, token),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
    }

    private void Publish(Task<LookupResultView> completed, string value, DateTime started, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return;
        }

        LookupResultView result;
        if (completed.IsCanceled)
        {
            return;
        }

        if (completed.IsFaulted)
        {
            // GetBaseException unwraps the AggregateException to the innermost error's message.
            string message = completed.Exception != null ? completed.Exception.GetBaseException().Message : "Unknown error.";
            result = LookupResultView.Error(value, message);
        }
        else
        {
            result = completed.Result;
            // Elapsed covers wall time from the request to completion, including time queued.
            result.Elapsed = DateTime.UtcNow - started;
        }

        RunOnUiThread(() =>
        {
            // Checked again on the UI thread, because cancellation or shutdown may happen after
            // the pool-thread check.
            if (token.IsCancellationRequested || _disposedHost)
            {
                return;
            }

            // Ignore stale results: user may have typed/selected a different value while waiting.
            if (!string.Equals(_currentValue, value, StringComparison.Ordinal))
            {
                return;
            }

            // The license may lapse during a lookup; EnforceLicense then shows its error instead
            // of the result.
            if (EnforceLicense())
            {
                _pane.Apply(result);
            }
        });
    }

    // Execute on the control's WinForms message loop when possible; otherwise direct (taskpane UI is usually on the main thread).
    private void RunOnUiThread(Action action)
    {
        // BeginInvoke needs a window handle; without one the result is dropped.
        if (_disposedHost || IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the action without blocking the pool thread.
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
        catch (ObjectDisposedException)
        {
            // Disposed between check and invoke.
        }
        catch (InvalidOperationException)
        {
        }
    }

    private CancellationToken StartNewRequest()
    {
        lock (_gate)
        {
            if (_inFlight != null)
            {
                // Cancel comes before Dispose so the old lookup's token reports cancellation to
                // Publish.
                _inFlight.Cancel();
                _inFlight.Dispose();
            }

            _inFlight = new CancellationTokenSource();
            return _inFlight.Token;
        }
    }

    private void CancelInFlight()
    {
        lock (_gate)
        {
            if (_inFlight == null)
            {
                return;
            }

            _inFlight.Cancel();
            _inFlight.Dispose();
            // Null lets later calls and StartNewRequest skip it.
            _inFlight = null;
        }
    }

    private void WriteSelectionToSheet()
    {
        if (!EnforceLicense())
        {
            return;
        }

        string text = _pane.GetSelectedCellText();
        if (string.IsNullOrEmpty(text))
        {
            // An empty or null selection writes nothing.
            BrareLorMessageBox.Show("Select a value in the results table first.", MessageBoxIcon.Information);
            return;
        }

        AddInActions.WriteValueToActiveCell(text);
    }

    private bool EnforceLicense()
    {
        if (_disposedHost)
        {
            return false;
        }

        string message = LicenseGate.Check();
        // An empty message means the license check passed.
        if (message.Length == 0)
        {
            _licenseMessage = string.Empty;
            return true;
        }

        _debounce.Stop();
        CancelInFlight();

        // Reapplied only when the message changed or the pane left Error. A repeated failure on
        // the 15-second timer with the same message leaves the pane alone.
        if (_licenseMessage != message || _pane.Current.State != LookupPaneState.Error)
        {
            _pane.Apply(LookupResultView.Error(_currentValue, message));
        }

        _licenseMessage = message;
        return false;
    }
}
