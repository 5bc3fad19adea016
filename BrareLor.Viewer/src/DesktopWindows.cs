/*
 * Opens one viewer window, chosen by the mode string in the options, on a new STA background
 * thread that runs its own dispatcher loop. The call returns at once. onClosed and onError are
 * invoked on that new thread, not on the caller's. Create turns the mode into a window. In
 * settings mode it may instead start the lookup editor and return the settings window as a host,
 * whose closing this thread waits for.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using BrareLor.Core;

namespace BrareLor.Viewer
{
    public static class DesktopWindows
    {
        public static void Open(
            ViewerLaunchOptions options,
            Action onClosed = null,
            Action<string> onError = null)
        {
            if (options == null) throw new ArgumentNullException("options");
            GC.KeepAlive(typeof(Window)); // Without WPF (Mono) this fails here, where the caller reports it, not on the window's thread.

            Thread thread = new Thread(delegate()
            {
                try
                {
                    bool handled;
                    Window editorHost;
                    Window singleWindow = Create(options, out handled, out editorHost);
                    // Null with handled false means the mode is unknown. With a host window, the
                    // thread pumps messages until that host closes and only then reports onClosed.
                    if (singleWindow == null)
                    {
                        if (!handled)
                        {
                            if (onError != null) onError("Unknown window: " + options.Mode);
                            return;
                        }
                        if (editorHost == null)
                        {
                            if (onClosed != null) onClosed();
                            return;
                        }
                        editorHost.Closed += delegate
                        {
                            // The shutdown is queued at Background priority, so pending dispatcher
                            // work finishes first. After that, Dispatcher.Run returns and the
                            // thread can end.
                            Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                        };
                        Dispatcher.Run();
                        if (onClosed != null) onClosed();
                        return;
                    }

                    if (options.OwnerWindow != 0)
                    {
                        // The owner is set from the native handle before Show, so the window stays
                        // above that owner window.
                        new WindowInteropHelper(singleWindow).Owner = new IntPtr(options.OwnerWindow);
                    }

                    singleWindow.Closed += delegate
                    {
                        // onClosed runs before the shutdown request, while the dispatcher is still
                        // running.
                        if (onClosed != null) onClosed();
                        Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                    };

                    singleWindow.Show();
                    singleWindow.Activate();
                    Dispatcher.Run();
                }
                catch (Exception ex)
                {
                    // Covers both window creation and the message loop. The full exception is
                    // logged, but onError receives only its message.
                    DiagnosticLog.Error("Could not open " + options.Mode + " window " + ex, ex);
                    if (onError != null) onError(ex.Message);
                }
            });

            // WPF windows need an STA thread, and this must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive, so any windows still open end
            // together with the process.
            thread.IsBackground = true;
            thread.Start();
        }

        private static Window Create(ViewerLaunchOptions options, out bool handled, out Window editorHost)
        {
            handled = false;
            editorHost = null;
            // Mode names are compared without regard to case, so "About" and "ABOUT" both open
            // this window.
            if (string.Equals(options.Mode, "about", StringComparison.OrdinalIgnoreCase)) return new AboutWindow();
            if (string.Equals(options.Mode, "license", StringComparison.OrdinalIgnoreCase)) return new LicenseWindow();
            if (string.Equals(options.Mode, "settings", StringComparison.OrdinalIgnoreCase))
            {
                SettingsWindow settings = new SettingsWindow(options.Profile);
                if (settings.OpensLookupEditor)
                {
                    settings.StartLookupEditor();
                    handled = true;
                    editorHost = settings;
                    return null;
                }
                return settings;
            }
            if (string.Equals(options.Mode, "lookup", StringComparison.OrdinalIgnoreCase)) return new ResultWindow(options);
            return null;
        }
    }
}
