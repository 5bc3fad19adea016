using BrareLor.ExcelAddIn;
using Microsoft.Office.Tools.Excel;
using System;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BrareLor.ExcelAddIn
{
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
    internal sealed class Globals
    {
        // The following fields are used to support the IntelliSense feature in the code editor.
        // We recommend that you do not use these fields directly.
        // Instead, use the factory properties.
        // The declarations must use the name "_ThisAddIn" for it to work.
        private static global::BrareLor.ExcelAddIn.ThisAddIn _ThisAddIn;
        // The declarations must use the name "_factory" for it to work.
        private static global::Microsoft.Office.Tools.Excel.ApplicationFactory _factory;
        // The declarations must use the name "_ThisRibbonCollection" for it to work.
        private static global::BrareLor.ExcelAddIn.ThisRibbonCollection _ThisRibbonCollection;
        
        private Globals()
        {
        }
        
        internal static global::BrareLor.ExcelAddIn.ThisAddIn ThisAddIn
        {
            get
            {
                return Globals._ThisAddIn;
            }
            set
            {
                if ((Globals._ThisAddIn == null))
                {
                    Globals._ThisAddIn = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static global::Microsoft.Office.Tools.Excel.ApplicationFactory Factory
        {
            get
            {
                return Globals._factory;
            }
            set
            {
                if ((Globals._factory == null))
                {
                    Globals._factory = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static global::BrareLor.ExcelAddIn.ThisRibbonCollection Ribbons
        {
            get
            {
                if ((Globals._ThisRibbonCollection == null))
                {
                    Globals._ThisRibbonCollection = new global::BrareLor.ExcelAddIn.ThisRibbonCollection(Globals.Factory.GetRibbonFactory());
                }
                return Globals._ThisRibbonCollection;
            }
        }
    }
    
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : 
                base(factory)
        {
        }
    }

    internal static class AddInActions
    {
        private static bool isShuttingDown;
        private static System.IO.FileSystemWatcher settingsWatcher;
        private static SynchronizationContext settingsUiContext;

        public static void Startup()
        {
            isShuttingDown = false;
            SheetWriteListener.Start();
        }

        public static void Shutdown()
        {
            isShuttingDown = true;
            SheetWriteListener.Stop();
            if (settingsWatcher != null)
            {
                try
                {
                    settingsWatcher.EnableRaisingEvents = false;
                    settingsWatcher.Changed -= OnSettingsFileChanged;
                    settingsWatcher.Renamed -= OnSettingsFileChanged;
                    settingsWatcher.Dispose();
                }
                catch (Exception)
                {
                }

                settingsWatcher = null;
            }
        }

        public static void OpenLookupFromActiveCell()
        {
            string selectedText = GetActiveCellText();
            AddInSettings settings = AddInSettings.Load();
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                if (settings.UseTaskPane)
                {
                    if (ShowLookupPane(string.Empty))
                    {
                        return;
                    }
                }

                if (settings.ViewerOpenEmptyWindow)
                {
                    LaunchLookup(string.Empty, settings);
                    return;
                }

                ShowExcelMessage("Select a cell with a value to look up.", MessageBoxIcon.Information);
                return;
            }

            string text = selectedText.Trim();

            if (settings.UseTaskPane)
            {
                if (ShowLookupPane(text))
                {
                    return;
                }
            }

            LaunchLookup(text, settings);
        }

        public static void OpenLookupFromActiveCellOrBlank()
        {
            string selectedText = GetActiveCellText();
            string text = string.IsNullOrWhiteSpace(selectedText) ? string.Empty : selectedText.Trim();

            AddInSettings settings = AddInSettings.Load();
            if (settings.UseTaskPane)
            {
                if (ShowLookupPane(text))
                {
                    return;
                }
            }

            LaunchLookup(text);
        }

        public static void OpenLookupWindow(string value)
        {
            string text = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            LaunchLookup(text);
        }

        public static void WriteValueToActiveCell(string value)
        {
            string licenseError = LicenseGate.Check();
            if (licenseError.Length > 0)
            {
                ShowExcelMessage(licenseError, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Range cell = null;
            try
            {
                cell = Globals.ThisAddIn.Application.ActiveCell;
                if (cell == null)
                {
                    ShowExcelMessage("Select a cell in the sheet first.", MessageBoxIcon.Information);
                    return;
                }

                string existing = Convert.ToString(cell.Value2);
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    ExcelWindowOwner ownerWindow = ExcelWindowOwner.FromCurrentApplication();
                    bool replace = ownerWindow != null
                        ? BrareLorMessageBox.Confirm(ownerWindow, "The active cell already contains a value. Replace it?")
                        : BrareLorMessageBox.Confirm("The active cell already contains a value. Replace it?");
                    if (!replace)
                    {
                        return;
                    }
                }

                cell.Value2 = value;
            }
            catch (Exception ex)
            {
                ShowExcelMessage("Could not write to the sheet: " + ex.Message, MessageBoxIcon.Warning);
            }
            finally
            {
                ComReference.Release(cell);
            }
        }

        private static string GetActiveCellText()
        {
            Microsoft.Office.Interop.Excel.Range cell = null;
            try
            {
                cell = Globals.ThisAddIn.Application.ActiveCell;
                return cell == null ? string.Empty : (Convert.ToString(cell.Value2) ?? string.Empty);
            }
            finally
            {
                ComReference.Release(cell);
            }
        }

        private static bool ShowLookupPane(string value)
        {
            try
            {
                return Globals.ThisAddIn.ShowLookupPane(value);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void OpenSettings()
        {
            OpenSettings(null);
        }

        /// <summary>
        /// Opens the viewer's settings dialog, optionally seeded with <paramref name="lookupName"/> so the
        /// dialog can pre-select that lookup source. Also watches the settings file so later changes are
        /// applied, and applies them again once the dialog closes.
        /// </summary>
        public static void OpenSettings(string lookupName)
        {
            SynchronizationContext uiContext = SynchronizationContext.Current;
            WatchSettingsFile(uiContext);
            string args = string.IsNullOrWhiteSpace(lookupName)
                ? "--settings"
                : "--settings --profile " + QuoteArg(lookupName.Trim());
            LaunchViewerTool(
                args,
                "Settings",
                () => ApplySettingsWhenClosed(uiContext));
        }

        private static void WatchSettingsFile(SynchronizationContext uiContext)
        {
            settingsUiContext = uiContext;
            if (settingsWatcher != null)
            {
                return;
            }

            try
            {
                string folder = System.IO.Path.GetDirectoryName(AddInSettings.SettingsPath);
                if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
                {
                    return;
                }

                settingsWatcher = new System.IO.FileSystemWatcher(folder, System.IO.Path.GetFileName(AddInSettings.SettingsPath))
                {
                    NotifyFilter = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.Size | System.IO.NotifyFilters.FileName,
                };
                // SettingsFileWriter replaces the file by a rename, which is not a Changed event.
                settingsWatcher.Changed += OnSettingsFileChanged;
                settingsWatcher.Renamed += OnSettingsFileChanged;
                settingsWatcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                settingsWatcher = null;
            }
        }

        private static void OnSettingsFileChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            if (isShuttingDown)
            {
                return;
            }

            // FileSystemWatcher events arrive on a thread-pool thread, so route back through the
            // captured UI SynchronizationContext before touching the Excel object model.
            SynchronizationContext ui = settingsUiContext;
            if (ui != null)
            {
                ui.Post(_ => ApplySettingsAfterWrite(), null);
            }
        }

        /// <summary>
        /// The settings file may still be held by its writer when the change is reported, so wait
        /// briefly until it can be opened for reading before applying it.
        /// </summary>
        private static void ApplySettingsAfterWrite()
        {
            const int maxAttempts = 5;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    using (System.IO.File.Open(AddInSettings.SettingsPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        break;
                    }
                }
                catch (System.IO.IOException)
                {
                    System.Threading.Thread.Sleep(40);
                }
                catch (Exception)
                {
                    return;
                }
            }

            ApplyAllSettings();
            BrareLorRibbon.RefreshHomeGroup();
        }

        public static void OpenAbout()
        {
            LaunchViewerTool("--about", "About", LicenseGate.Invalidate);
        }

        public static void OpenLicense()
        {
            LaunchViewerTool("--license", "License", LicenseGate.Invalidate);
        }

        /// <summary>Opens the user's guide in the default browser.</summary>
        public static void OpenGuide()
        {
            try
            {
                string guidePath = FindGuidePath();
                if (guidePath == null)
                {
                    ShowExcelMessage("The guide could not be found. Reinstall BrareLor to restore it.", MessageBoxIcon.Information);
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(guidePath)
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                ShowExcelMessage("Could not open the guide: " + ex.Message, MessageBoxIcon.Warning);
            }
        }

        private static void LaunchLookup(string value)
        {
            LaunchLookup(value, AddInSettings.Load());
        }

        private static long ExcelWindowHandle()
        {
            try
            {
                return Globals.ThisAddIn.Application.Hwnd;
            }
            catch
            {
                return 0;
            }
        }

        private static void LaunchLookup(string value, AddInSettings settings)
        {
            string args = string.IsNullOrWhiteSpace(value) ? string.Empty : "--value " + QuoteArg(value);
            long ownerHandle = ExcelWindowHandle();
            if (ownerHandle != 0)
            {
                args = args + (args.Length > 0 ? " " : string.Empty) + "--owner " + ownerHandle;
            }

            LaunchViewerTool(args, "BrareLor");
        }

        /// <summary>
        /// Opens a viewer command in a desktop window, reporting any failure in a message owned by Excel.
        /// </summary>
        private static bool LaunchViewerTool(string arguments, string name, Action onClosed = null)
        {
            try
            {
                BrareLor.Viewer.DesktopWindows.Open(
                    BrareLor.Viewer.ViewerLaunchOptions.Parse(SplitArguments(arguments)),
                    onClosed,
                    error => ShowExcelMessage("Could not open " + name + ": " + error, MessageBoxIcon.Warning));
                return true;
            }
            catch (Exception ex)
            {
                ShowExcelMessage("Could not open " + name + ": " + ex.Message, MessageBoxIcon.Warning);
                return false;
            }
        }

        private static string[] SplitArguments(string commandLine)
        {
            var values = new System.Collections.Generic.List<string>();
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return values.ToArray();
            }

            var current = new System.Text.StringBuilder();
            bool inQuotes = false;
            bool hasValue = false;
            for (int i = 0; i < commandLine.Length; i++)
            {
                char ch = commandLine[i];
                if (ch == '\\' && i + 1 < commandLine.Length && (commandLine[i + 1] == '"' || commandLine[i + 1] == '\\'))
                {
                    current.Append(commandLine[++i]);
                    hasValue = true;
                    continue;
                }

                if (ch == '"')
                {
                    inQuotes = !inQuotes;
                    hasValue = true;
                    continue;
                }

                if (ch == ' ' && !inQuotes)
                {
                    if (hasValue)
                    {
                        values.Add(current.ToString());
                        current.Length = 0;
                        hasValue = false;
                    }

                    continue;
                }

                current.Append(ch);
                hasValue = true;
            }

            if (hasValue)
            {
                values.Add(current.ToString());
            }

            return values.ToArray();
        }

        private static void ApplySettingsWhenClosed(SynchronizationContext uiContext)
        {
            try
            {
                if (isShuttingDown)
                {
                    return;
                }

                if (uiContext != null)
                {
                    uiContext.Post(_ => ApplySettingsAfterWrite(), null);
                }
                else
                {
                    ApplySettingsAfterWrite();
                }
            }
            catch
            {
            }
        }

        public static void MovePaneDock(string dock)
        {
            if (string.IsNullOrWhiteSpace(dock))
            {
                return;
            }

            try
            {
                AddInSettings settings = AddInSettings.Load();
                if (string.Equals(settings.PaneDock, dock, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                settings.PaneDock = dock;
                settings.Save();
                Globals.ThisAddIn.ApplyTaskPaneSettings();
            }
            catch
            {
            }
        }

        private static void ApplyAllSettings()
        {
            try
            {
                Globals.ThisAddIn.ApplyContextMenuSettings();
                Globals.ThisAddIn.ApplyTaskPaneSettings();
                Globals.ThisAddIn.ApplyShortcutSettings();
                Globals.ThisAddIn.ApplyCellHighlightSettings();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks for Guide\Guide.html under each candidate install root.
        /// </summary>
        private static string FindGuidePath()
        {
            foreach (string installRoot in CandidateInstallRoots())
            {
                if (string.IsNullOrWhiteSpace(installRoot))
                {
                    continue;
                }

                string candidate = System.IO.Path.Combine(installRoot, "Guide", "Guide.html");
                if (System.IO.File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static System.Collections.Generic.IEnumerable<string> CandidateInstallRoots()
        {
            string installRoot = GetInstallRootFromRegistry();
            if (installRoot != null)
            {
                yield return installRoot;
            }

            // Fallbacks: the folder above this assembly's folder, then four levels above the base directory.
            string currentAssemblyDir = null;
            try
            {
                currentAssemblyDir = System.IO.Path.GetDirectoryName(
                    System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath));
            }
            catch (Exception)
            {
            }

            if (currentAssemblyDir != null)
            {
                yield return currentAssemblyDir;
            }

            yield return System.IO.Path.GetFullPath(System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\.."));
        }

        private static DialogResult ShowExcelMessage(string message, MessageBoxIcon icon)
        {
            try
            {
                ExcelWindowOwner owner = ExcelWindowOwner.FromCurrentApplication();
                if (owner != null)
                {
                    return BrareLorMessageBox.Show(owner, message, icon);
                }
            }
            catch
            {
            }

            return BrareLorMessageBox.Show(message, icon);
        }

        private static string GetInstallRootFromRegistry()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                           @"Software\Microsoft\Office\Excel\Addins\BrareLor.ExcelAddIn"))
                {
                    string manifest = key?.GetValue("Manifest") as string;
                    if (string.IsNullOrWhiteSpace(manifest))
                    {
                        return null;
                    }

                    int pipe = manifest.IndexOf('|');
                    if (pipe > 0)
                    {
                        manifest = manifest.Substring(0, pipe);
                    }

                    var uri = new Uri(manifest);
                    return uri.IsFile ? System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(uri.LocalPath)) : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string QuoteArg(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private sealed class ExcelWindowOwner : IWin32Window
        {
            private ExcelWindowOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }

            public static ExcelWindowOwner FromCurrentApplication()
            {
                try
                {
                    int hwnd = Globals.ThisAddIn.Application.Hwnd;
                    return hwnd == 0 ? null : new ExcelWindowOwner(new IntPtr(hwnd));
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
