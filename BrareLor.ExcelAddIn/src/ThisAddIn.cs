using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Tools = Microsoft.Office.Tools;

namespace BrareLor.ExcelAddIn
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Tools.AddInBase
    {
        private const string ContextMenuTag = "BrareLor.ExcelAddIn.OpenLookup";
        private const string ContextMenuCaption = "Open in BrareLor";
        private const string CellMenuName = "Cell";
        private readonly System.Collections.Generic.List<Office.CommandBarButton> contextButtons = new System.Collections.Generic.List<Office.CommandBarButton>();
        private readonly System.Collections.Generic.Dictionary<int, WindowPane> windowPanes = new System.Collections.Generic.Dictionary<int, WindowPane>();
        private KeyboardShortcutHook keyboardShortcutHook;
        private WindowPane activePane;
        private bool shuttingDown;
        private System.Windows.Forms.Timer closeCheckTimer;
        private bool selectionHooked;
        private SelectedCellHighlight selectedCellHighlight;
        private bool releasingTaskPane;
        private static readonly string[] CellMenuNames = new[] { CellMenuName, "List Range Popup" };

        private sealed class WindowPane
        {
            internal Tools.CustomTaskPane Pane;
            internal LookupPaneHost Host;
            internal CellSelectionSnapshot LastSelection;
            internal int LastWidthSetting;
        }

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hwnd);

        private Tools.CustomTaskPane taskPane
        {
            get { return activePane == null ? null : activePane.Pane; }
            set { if (activePane != null) activePane.Pane = value; }
        }

        private LookupPaneHost paneHost
        {
            get { return activePane == null ? null : activePane.Host; }
            set { if (activePane != null) activePane.Host = value; }
        }

        internal void ApplyCellHighlightSettings()
        {
            if (shuttingDown)
                return;

            try
            {
                if (AddInSettings.Load().HighlightSelectedCell)
                {
                    if (selectedCellHighlight == null)
                        selectedCellHighlight = new SelectedCellHighlight(Application);
                }
                else if (selectedCellHighlight != null)
                {
                    selectedCellHighlight.Dispose();
                    selectedCellHighlight = null;
                }
            }
            catch (Exception ex)
            {
                ShutdownTrace.Step("cell highlight settings failed: " + ex.Message);
            }
        }

        private CellSelectionSnapshot lastLookupSelection
        {
            get { return activePane == null ? null : activePane.LastSelection; }
            set { if (activePane != null) activePane.LastSelection = value; }
        }

        private sealed class CellSelectionSnapshot
        {
            public string Value { get; set; } = string.Empty;
            public int Row { get; set; }
            public int Column { get; set; }
            public string WorkbookKey { get; set; } = string.Empty;
            public string SheetName { get; set; } = string.Empty;
        }

        private int lastSeenPaneWidthSetting
        {
            get { return activePane == null ? 0 : activePane.LastWidthSetting; }
            set { if (activePane != null) activePane.LastWidthSetting = value; }
        }

        internal void ApplyShortcutSettings()
        {
            try
            {
                bool enabled = AddInSettings.Load().EnableF3Shortcut;
                if (enabled && keyboardShortcutHook == null)
                {
                    keyboardShortcutHook = new KeyboardShortcutHook(AddInActions.OpenLookupFromActiveCell);
                    keyboardShortcutHook.Start();
                }
                else if (!enabled && keyboardShortcutHook != null)
                {
                    keyboardShortcutHook.Dispose();
                    keyboardShortcutHook = null;
                }
            }
            catch (Exception)
            {
            }
        }

        private void Application_WorkbookBeforeClose(Excel.Workbook workbook, ref bool cancel)
        {
            if (cancel || shuttingDown || windowPanes.Count == 0)
                return;

            if (closeCheckTimer == null)
            {
                closeCheckTimer = new System.Windows.Forms.Timer { Interval = 200 };
                closeCheckTimer.Tick += CheckClosedWorkbookWindows;
            }
            closeCheckTimer.Start();
        }

        private void CheckClosedWorkbookWindows(object sender, EventArgs e)
        {
            if (shuttingDown)
            {
                closeCheckTimer.Stop();
                return;
            }

            try
            {
                bool anyDisabled = false;
                foreach (int hwnd in new System.Collections.Generic.List<int>(windowPanes.Keys))
                {
                    IntPtr ptr = new IntPtr(hwnd);
                    if (IsWindow(ptr) && !IsWindowEnabled(ptr))
                        anyDisabled = true;
                }
                if (anyDisabled || !Application.Ready)
                    return;

                var live = new System.Collections.Generic.HashSet<int>();
                foreach (Excel.Window window in Application.Windows)
                    live.Add(window.Hwnd);
                ReconcileWindowPanes(live);
                closeCheckTimer.Stop();
            }
            catch (COMException)
            {
            }
            catch (Exception ex)
            {
                closeCheckTimer.Stop();
                ShutdownTrace.Step("Cannot reconcile closed workbook panes: " + ex.Message);
            }
        }

        private void ReconcileWindowPanes(System.Collections.Generic.HashSet<int> liveWindows)
        {
            var original = activePane;
            try
            {
                foreach (int hwnd in new System.Collections.Generic.List<int>(windowPanes.Keys))
                {
                    if (liveWindows.Contains(hwnd))
                        continue;

                    var pane = windowPanes[hwnd];
                    activePane = pane;
                    ReleaseCurrentTaskPane();
                    windowPanes.Remove(hwnd);
                    if (ReferenceEquals(original, pane))
                        original = null;
                }
            }
            finally
            {
                activePane = original;
            }
        }

        private void SelectWindowPane(int hwnd, bool create)
        {
            WindowPane pane;
            if (!windowPanes.TryGetValue(hwnd, out pane) && create)
            {
                pane = new WindowPane();
                windowPanes.Add(hwnd, pane);
            }
            activePane = pane;
        }

        private void SelectActiveWindowPane(bool create)
        {
            try
            {
                Excel.Window window = Application.ActiveWindow;
                if (window == null)
                {
                    activePane = null;
                    return;
                }
                SelectWindowPane(window.Hwnd, create);
            }
            catch (Exception)
            {
                activePane = null;
            }
        }

        private void WithPane(WindowPane owner, Action action)
        {
            var previous = activePane;
            try
            {
                activePane = owner;
                action();
            }
            finally
            {
                activePane = previous;
            }
        }

        private void Application_WindowActivate(Excel.Workbook workbook, Excel.Window window)
        {
            if (shuttingDown)
                return;

            try
            {
                SelectWindowPane(window.Hwnd, false);
                if (taskPane == null || !taskPane.Visible || paneHost == null)
                    return;

                AddInSettings settings = AddInSettings.Load();
                if (!settings.UseTaskPane || AddInSettings.IsManualPaneLookup(settings.PaneLookupTrigger))
                    return;

                LoadActiveCellIntoPane();
            }
            catch (Exception ex)
            {
                ShutdownTrace.Step("window pane activation failed: " + ex.Message);
            }
        }

        internal void ApplyTaskPaneSettings()
        {
            AddInSettings settings = AddInSettings.Load();
            if (!settings.UseTaskPane)
            {
                ReleaseTaskPane();
                return;
            }

            foreach (WindowPane pane in new System.Collections.Generic.List<WindowPane>(windowPanes.Values))
                WithPane(pane, () => ApplyCurrentTaskPaneSettings(settings));
        }

        private void ApplyCurrentTaskPaneSettings(AddInSettings settings)
        {
            if (!settings.UseTaskPane)
            {
                ReleaseTaskPane();
                return;
            }

            if (taskPane == null)
                return;

            Office.MsoCTPDockPosition dock = ParseDock(settings.PaneDock);
            if (taskPane.DockPosition != dock)
            {
                try
                {
                    taskPane.DockPosition = dock;
                    ApplyPaneWidth(settings.PaneWidth);
                }
                catch (Exception)
                {
                }
            }
            if (paneHost != null)
                paneHost.ApplyPaneLayout(IsHorizontalDock(taskPane.DockPosition));

            if (settings.PaneWidth != lastSeenPaneWidthSetting)
                ApplyPaneWidth(settings.PaneWidth);
            lastSeenPaneWidthSetting = settings.PaneWidth;
            HookSelectionChanged(!AddInSettings.IsManualPaneLookup(settings.PaneLookupTrigger));
        }

        // Shows (creating if needed) the task pane and asks it to look up the given value.
        internal bool ShowLookupPane(string value)
        {
            SelectActiveWindowPane(false);
            AddInSettings settings = AddInSettings.Load();
            if (taskPane != null && taskPane.Visible)
                RememberCurrentPaneSize(settings);

            if (!settings.UseTaskPane)
                return false;

            bool settingsChanged = taskPane == null || settings.PaneWidth != lastSeenPaneWidthSetting;
            EnsureTaskPane(settings);
            if (taskPane == null)
            {
                BrareLorMessageBox.Show("Open a workbook first, then use Lookup.", MessageBoxIcon.Information);
                return true;
            }

            taskPane.Visible = true;
            if (paneHost != null)
                paneHost.ApplyPaneLayout(IsHorizontalDock(taskPane.DockPosition));
            if (settingsChanged)
                ApplyPaneWidth(settings.PaneWidth);
            lastSeenPaneWidthSetting = settings.PaneWidth;

            HookSelectionChanged(!AddInSettings.IsManualPaneLookup(settings.PaneLookupTrigger));
            if (paneHost != null)
            {
                paneHost.RequestLookup(value);
                RememberLookupSelectionFromActiveCell(value);
            }
            return true;
        }

        private void PaneHost_PreferredWidthChanged(object sender, PaneWidthEventArgs e)
        {
            foreach (WindowPane pane in new System.Collections.Generic.List<WindowPane>(windowPanes.Values))
            {
                if (ReferenceEquals(pane.Host, sender))
                {
                    WithPane(pane, () => PaneHost_PreferredWidthChangedForOwner(sender, e));
                    return;
                }
            }
        }

        private void PaneHost_PreferredWidthChangedForOwner(object sender, PaneWidthEventArgs e)
        {
            if (taskPane == null || !taskPane.Visible)
                return;
            if (IsHorizontalDock(taskPane.DockPosition))
                return;  // left/right only

            int configuredWidth = Math.Max(Math.Max(AddInSettings.Load().PaneWidth, AddInSettings.MinPaneWidth), taskPane.Width);
            int desiredWidth = (int)Math.Ceiling(e.PreferredWidth);
            desiredWidth = Math.Max(AddInSettings.MinPaneWidth, Math.Min(desiredWidth, configuredWidth));

            // Only ever grow.
            try
            {
                if (desiredWidth > taskPane.Width + 8)
                    taskPane.Width = desiredWidth;
            }
            catch (Exception)
            {
                // Leave the pane at its current width if Excel refuses the resize.
            }
        }

        private static Office.MsoCTPDockPosition ParseDock(string stored)
        {
            if (string.Equals(stored, "Bottom", StringComparison.OrdinalIgnoreCase))
                return Office.MsoCTPDockPosition.msoCTPDockPositionBottom;
            if (string.Equals(stored, "Top", StringComparison.OrdinalIgnoreCase))
                return Office.MsoCTPDockPosition.msoCTPDockPositionTop;
            if (string.Equals(stored, "Left", StringComparison.OrdinalIgnoreCase))
                return Office.MsoCTPDockPosition.msoCTPDockPositionLeft;
            return Office.MsoCTPDockPosition.msoCTPDockPositionRight;
        }

        private static bool IsHorizontalDock(Office.MsoCTPDockPosition dock)
        {
            return dock == Office.MsoCTPDockPosition.msoCTPDockPositionTop
                || dock == Office.MsoCTPDockPosition.msoCTPDockPositionBottom;
        }

        // For a left/right-docked pane this resizes its width; for a top/bottom-docked pane
        // it resizes its height.
        private void ApplyPaneWidth(int width)
        {
            if (taskPane == null || !taskPane.Visible)
                return;
            try
            {
                if (IsHorizontalDock(taskPane.DockPosition))
                    taskPane.Height = AddInSettings.Load().PaneHeight;
                else
                    taskPane.Width = width;
            }
            catch (Exception)
            {
            }
        }

        internal bool IsTaskPaneActive
        {
            get
            {
                SelectActiveWindowPane(false);
                return taskPane != null && paneHost != null;
            }
        }

        private void EnsureTaskPane(AddInSettings settings)
        {
            SelectActiveWindowPane(true);
            if (activePane == null)
                return;
            if (taskPane != null)
                return;
            if (!HasActiveWindow())
                return;

            try
            {
                paneHost = new LookupPaneHost();
                paneHost.PreferredWidthChanged += PaneHost_PreferredWidthChanged;
                taskPane = CustomTaskPanes.Add(paneHost, "BrareLor", Application.ActiveWindow);
                taskPane.DockPosition = ParseDock(settings.PaneDock);
                paneHost.ApplyPaneLayout(IsHorizontalDock(taskPane.DockPosition));
                taskPane.VisibleChanged += TaskPane_VisibleChanged;
                // Width is set by ApplyPaneWidth once the pane is visible.
            }
            catch (Exception ex)
            {
                ReleaseCurrentTaskPane();
                BrareLorMessageBox.Show("Could not open the BrareLor panel: " + ex.Message, MessageBoxIcon.Warning);
            }
        }

        private bool HasActiveWindow()
        {
            try
            {
                return Application.Windows.Count > 0 && Application.ActiveWindow != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void TaskPane_VisibleChanged(object sender, EventArgs e)
        {
            foreach (WindowPane pane in new System.Collections.Generic.List<WindowPane>(windowPanes.Values))
            {
                if (ReferenceEquals(pane.Pane, sender))
                {
                    WithPane(pane, () => TaskPane_VisibleChangedForOwner(sender, e));
                    return;
                }
            }
        }

        private void TaskPane_VisibleChangedForOwner(object sender, EventArgs e)
        {
            if (releasingTaskPane || (closeCheckTimer != null && closeCheckTimer.Enabled))
                return;
            if (taskPane == null)
                return;
            if (!taskPane.Visible)
            {
                RememberCurrentPaneSize(AddInSettings.Load());
                if (paneHost != null)
                    paneHost.PauseWhileHidden();
                return;
            }

            HookSelectionChanged(!AddInSettings.IsManualPaneLookup(AddInSettings.Load().PaneLookupTrigger));
            if (paneHost != null)
                paneHost.ApplyPaneLayout(IsHorizontalDock(taskPane.DockPosition));
            LoadActiveCellIntoPane();
        }

        private void RememberCurrentPaneSize(AddInSettings settings)
        {
            if (taskPane == null || settings == null)
                return;

            try
            {
                if (IsHorizontalDock(taskPane.DockPosition))
                    settings.PaneHeight = Math.Max(AddInSettings.MinPaneHeight, Math.Min(taskPane.Height, AddInSettings.MaxPaneHeight));
                else
                {
                    settings.PaneWidth = Math.Max(AddInSettings.MinPaneWidth, Math.Min(taskPane.Width, AddInSettings.MaxPaneWidth));
                    lastSeenPaneWidthSetting = settings.PaneWidth;
                }
                settings.Save();
            }
            catch (Exception)
            {
            }
        }

        // Adds or removes the selection handler at most once, so a repeated call neither doubles
        // the lookups nor leaves a handler behind.
        private void HookSelectionChanged(bool hook)
        {
            if (hook == selectionHooked)
                return;

            try
            {
                if (hook)
                    Application.SheetSelectionChange += Application_SheetSelectionChange;
                else
                    Application.SheetSelectionChange -= Application_SheetSelectionChange;
                selectionHooked = hook;
            }
            catch (Exception ex)
            {
                ShutdownTrace.Step("selection event hook failed: " + ex.Message);
            }
        }

        private void Application_SheetSelectionChange(object sheet, Excel.Range target)
        {
            SelectActiveWindowPane(false);
            if (taskPane == null || !taskPane.Visible || paneHost == null)
                return;

            AddInSettings settings = AddInSettings.Load();
            string trigger = settings.PaneLookupTrigger;
            if (!settings.UseTaskPane || AddInSettings.IsManualPaneLookup(trigger))
                return;

            CellSelectionSnapshot selection = ReadFirstCellSnapshot(target, AddInSettings.IsRowPaneLookup(trigger));
            if (ShouldKeepCurrentLookup(selection, trigger))
                return;

            paneHost.RequestLookup(selection.Value);
            RememberLookupSelection(selection);
        }

        private void LoadActiveCellIntoPane()
        {
            if (paneHost == null)
                return;

            Excel.Range activeCell = null;
            try
            {
                AddInSettings settings = AddInSettings.Load();
                activeCell = Application.ActiveCell;
                CellSelectionSnapshot selection = ReadFirstCellSnapshot(activeCell, AddInSettings.IsRowPaneLookup(settings.PaneLookupTrigger));
                paneHost.RequestLookup(selection.Value);
                RememberLookupSelection(selection);
            }
            catch (Exception)
            {
            }
            finally
            {
                ComReference.Release(activeCell);
            }
        }

        private static string ReadFirstCellText(Excel.Range target)
        {
            if (target == null)
                return string.Empty;

            try
            {
                Excel.Range firstCell = target.Cells.Count > 1 ? target.Cells[1, 1] as Excel.Range : target;
                return firstCell == null ? string.Empty : Convert.ToString(firstCell.Value2) ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private bool ShouldKeepCurrentLookup(CellSelectionSnapshot selection, string paneLookupTrigger)
        {
            if (selection == null || lastLookupSelection == null)
                return false;

            if (!AddInSettings.IsRowPaneLookup(paneLookupTrigger))
                return false;

            if (string.IsNullOrWhiteSpace(lastLookupSelection.Value))
                return false;

            if (!string.Equals(selection.WorkbookKey, lastLookupSelection.WorkbookKey, StringComparison.Ordinal)
                || !string.Equals(selection.SheetName, lastLookupSelection.SheetName, StringComparison.Ordinal))
            {
                return false;
            }

            return selection.Row == lastLookupSelection.Row;
        }

        // Records the active cell's location after the lookup was requested. Workbook/sheet
        // identify the path; row alone can overlap across sheets.
        private void RememberLookupSelectionFromActiveCell(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            Excel.Range activeCell = null;
            try
            {
                activeCell = Application.ActiveCell;
                RememberLookupSelection(ReadFirstCellSnapshot(activeCell, true));
            }
            catch (Exception)
            {
            }
            finally
            {
                ComReference.Release(activeCell);
            }
        }

        private void RememberLookupSelection(CellSelectionSnapshot selection)
        {
            if (selection == null || string.IsNullOrWhiteSpace(selection.Value))
                lastLookupSelection = null;
            else
                lastLookupSelection = selection;
        }

        private static CellSelectionSnapshot ReadFirstCellSnapshot(Excel.Range target, bool includeLocation)
        {
            CellSelectionSnapshot snapshot = new CellSelectionSnapshot();
            if (target == null)
                return snapshot;

            Excel.Range cells = null;
            Excel.Range firstCell = null;
            Excel.Worksheet worksheet = null;
            Excel.Workbook workbook = null;
            bool ownsFirstCell = false;
            bool ownsCells = false;
            try
            {
                cells = target.Cells;
                ownsCells = cells != null && !ReferenceEquals(cells, target);
                int cellCount = cells == null ? 1 : cells.Count;
                if (cellCount > 1 && cells != null)
                {
                    firstCell = cells[1, 1] as Excel.Range;
                    ownsFirstCell = firstCell != null && !ReferenceEquals(firstCell, target);
                }
                else
                {
                    firstCell = target;
                }

                if (firstCell == null)
                    return snapshot;

                snapshot.Value = Convert.ToString(firstCell.Value2) ?? string.Empty;
                if (includeLocation)
                {
                    snapshot.Row = firstCell.Row;
                    snapshot.Column = firstCell.Column;
                    worksheet = firstCell.Worksheet;
                    if (worksheet != null)
                    {
                        snapshot.SheetName = worksheet.Name ?? string.Empty;
                        workbook = worksheet.Parent as Excel.Workbook;
                        if (workbook != null)
                            snapshot.WorkbookKey = string.IsNullOrWhiteSpace(workbook.FullName) ? workbook.Name : workbook.FullName;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                ComReference.Release(workbook);
                ComReference.Release(worksheet);
                if (ownsFirstCell)
                    ComReference.Release(firstCell);
                if (ownsCells)
                    ComReference.Release(cells);
            }

            return snapshot;
        }

        private void ReleaseTaskPane()
        {
            HookSelectionChanged(false);
            foreach (WindowPane pane in new System.Collections.Generic.List<WindowPane>(windowPanes.Values))
                WithPane(pane, ReleaseCurrentTaskPane);
            windowPanes.Clear();
            activePane = null;
        }

        private void ReleaseCurrentTaskPane()
        {
            if (releasingTaskPane)
                return;

            releasingTaskPane = true;
            ShutdownTrace.Step("ReleaseTaskPane begin");
            try
            {
            LookupPaneHost host = paneHost;
            Tools.CustomTaskPane pane = taskPane;

            paneHost = null;
            taskPane = null;

            if (host != null)
            {
                try
                {
                    host.PreferredWidthChanged -= PaneHost_PreferredWidthChanged;
                }
                catch (Exception ex)
                {
                    ShutdownTrace.Step("pane host event detach failed: " + ex.Message);
                }
            }

            if (pane != null)
            {
                try
                {
                    pane.VisibleChanged -= TaskPane_VisibleChanged;
                    ShutdownTrace.Step("task pane visible event detached");
                }
                catch (Exception ex)
                {
                    ShutdownTrace.Step("task pane visible event detach failed: " + ex.Message);
                }

                try
                {
                    pane.Visible = false;
                    ShutdownTrace.Step("task pane hidden");
                }
                catch (Exception ex)
                {
                    ShutdownTrace.Step("task pane hide failed: " + ex.Message);
                }

                try
                {
                    ShutdownTrace.Step("custom task pane remove begin");
                    CustomTaskPanes.Remove(pane);
                    ShutdownTrace.Step("custom task pane remove complete");
                }
                catch (Exception ex)
                {
                    ShutdownTrace.Step("custom task pane remove failed: " + ex.Message);
                }
            }

            if (host != null)
            {
                try
                {
                    ShutdownTrace.Step("pane host dispose begin");
                    host.Dispose();
                    ShutdownTrace.Step("pane host dispose complete");
                }
                catch (Exception ex)
                {
                    ShutdownTrace.Step("pane host dispose failed: " + ex.Message);
                }
            }

            lastLookupSelection = null;
            ShutdownTrace.Step("ReleaseTaskPane complete");
            }
            finally
            {
                releasingTaskPane = false;
            }
        }

        private static void ForceFinalCleanup()
        {
            ShutdownTrace.Step("final GC begin");
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            ShutdownTrace.Step("final GC complete");
        }
    private static void ShutdownWpfDispatcher()
    {
        try
        {
            var dispatcher = System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher == null)
            {
                ShutdownTrace.Step("wpf dispatcher not created");
                return;
            }
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                ShutdownTrace.Step("wpf dispatcher already shutting down");
                return;
            }

            ShutdownTrace.Step("wpf dispatcher shutdown begin");
            dispatcher.InvokeShutdown();
            ShutdownTrace.Step("wpf dispatcher shutdown complete");
        }
        catch (Exception ex)
        {
            ShutdownTrace.Step("wpf dispatcher shutdown failed: " + ex.Message);
        }
    }

    protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new BrareLorRibbon();
        }

        internal void ApplyContextMenuSettings()
        {
            if (AddInSettings.Load().ShowContextMenuItem)
                RegisterCellContextMenu();
            else
                UnregisterCellContextMenu();
        }

        // Adds one "Open in BrareLor" entry to each cell menu (a plain cell and a cell in a table),
        // after removing any left from an earlier session. The buttons are kept so their Click
        // handlers stay connected. Office raises Click on every button that shares a Tag, so each
        // menu's button gets its own; the caption still finds them all for removal.
        private void RegisterCellContextMenu()
        {
            try
            {
                ReleaseContextButtons();
                RemoveExistingContextMenuItems();

                foreach (string menuName in CellMenuNames)
                {
                    Office.CommandBar menu = Application.CommandBars[menuName];
                    var button = (Office.CommandBarButton)menu.Controls.Add(Office.MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
                    button.Caption = ContextMenuCaption;
                    button.Tag = ContextMenuTag + "." + menuName;
                    button.Click += OpenLookupContextButton_Click;
                    contextButtons.Add(button);
                }
            }
            catch (Exception ex)
            {
                ShutdownTrace.Step("context menu registration failed: " + ex.Message);
            }
        }

        private void ReleaseContextButtons()
        {
            foreach (Office.CommandBarButton button in contextButtons)
            {
                try { button.Click -= OpenLookupContextButton_Click; }
                catch (Exception) { }
                ComReference.Release(button);
            }
            contextButtons.Clear();
        }

        private void UnregisterCellContextMenu()
        {
            try
            {
                ReleaseContextButtons();
                RemoveExistingContextMenuItems();
            }
            catch
            {
            }
        }

        // Deletes this add-in's entries from the cell context menus.
        private void RemoveExistingContextMenuItems()
        {
            foreach (string menuName in CellMenuNames)
            {
                Office.CommandBar menu;
                try { menu = Application.CommandBars[menuName]; }
                catch (Exception) { continue; }
                if (menu == null)
                    continue;

                for (int pass = 0; pass < 32; pass++)
                {
                    Office.CommandBarControl existing = null;
                    try
                    {
                        foreach (Office.CommandBarControl control in menu.Controls)
                        {
                            if (IsOurContextMenuItem(control))
                            {
                                existing = control;
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    if (existing == null)
                        break;

                    try { existing.Delete(Type.Missing); }
                    catch (Exception) { break; }
                }
            }
        }

        private static bool IsOurContextMenuItem(Office.CommandBarControl control)
        {
            try
            {
                if (string.Equals(control.Tag, ContextMenuTag, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch (Exception)
            {
            }

            try
            {
                return string.Equals(control.Caption, ContextMenuCaption, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void OpenLookupContextButton_Click(Office.CommandBarButton ctrl, ref bool cancelDefault)
        {
            AddInActions.OpenLookupFromActiveCell();
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            AddInActions.Startup();
            Application.WorkbookBeforeClose += Application_WorkbookBeforeClose;
            Application.WindowActivate += Application_WindowActivate;
            ApplyContextMenuSettings();
            ApplyShortcutSettings();
            ApplyCellHighlightSettings();
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            shuttingDown = true;
            ShutdownTrace.Step("add-in shutdown begin");
            try
            {
                Application.WorkbookBeforeClose -= Application_WorkbookBeforeClose;
                Application.WindowActivate -= Application_WindowActivate;
            }
            catch (Exception ex)
            {
                ShutdownTrace.Step("application event detach failed: " + ex.Message);
            }

            // Each step is its own call, so a pane that fails to shut down (or, without WPF, to
            // load) still leaves the menu, hooks and timers to be released.
            try
            {
                PreparePanesForShutdown();
                ReleaseTaskPane();
            }
            catch (Exception ex)
            {
                ShutdownTrace.Step("task pane shutdown failed: " + ex.Message);
            }

            UnregisterCellContextMenu();
            if (keyboardShortcutHook != null)
            {
                keyboardShortcutHook.Dispose();
                keyboardShortcutHook = null;
            }
            if (selectedCellHighlight != null)
            {
                selectedCellHighlight.Dispose();
                selectedCellHighlight = null;
            }
            if (closeCheckTimer != null)
            {
                closeCheckTimer.Stop();
                closeCheckTimer.Dispose();
                closeCheckTimer = null;
            }
            BrareLorRibbon.Shutdown();
            AddInActions.Shutdown();
            ShutdownWpfDispatcher();
            ForceFinalCleanup();
            ShutdownTrace.Step("add-in shutdown complete");
        }

        private void PreparePanesForShutdown()
        {
            foreach (WindowPane pane in windowPanes.Values)
            {
                if (pane.Host != null)
                    pane.Host.PrepareForExcelShutdown();
            }
        }

        private void InternalStartup()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

		#region VSTO generated code
		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public ThisAddIn(Microsoft.Office.Tools.Excel.ApplicationFactory factory, System.IServiceProvider serviceProvider) : 
			base(factory, serviceProvider, "AddIn", "ThisAddIn")
		{
			Globals.Factory = factory;

		}

		#region VSTO generated fields

		internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
		
		internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;
		
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		internal Microsoft.Office.Interop.Excel.Application Application;

		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		private object missing = System.Type.Missing;
		#endregion

		#region VSTO generated methods

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void Initialize()
		{
			base.Initialize();
			this.Application = base.GetHostItem<Microsoft.Office.Interop.Excel.Application>(typeof(Microsoft.Office.Interop.Excel.Application), "Application");
			Globals.ThisAddIn = this;
			System.Windows.Forms.Application.EnableVisualStyles();

			this.InitializeCachedData();
			this.InitializeControls();
			this.InitializeComponents();
			this.InitializeData();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void FinishInitialization()
		{
			this.InternalStartup();
			this.OnStartup();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void InitializeDataBindings()
		{
			this.BeginInitialization();
			this.BindToData();
			this.EndInitialization();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeCachedData()
		{
			if (this.DataHost == null)
				return;

			if (this.DataHost.IsCacheInitialized)
				this.DataHost.FillCachedData(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeData()
		{
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void BindToData()
		{
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private void StartCaching(string MemberName)
		{
			this.DataHost.StartCaching(this, MemberName);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private void StopCaching(string MemberName)
		{
			this.DataHost.StopCaching(this, MemberName);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private bool IsCached(string MemberName)
		{
			return this.DataHost.IsCached(this, MemberName);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void BeginInitialization()
		{
			this.BeginInit();
			this.CustomTaskPanes.BeginInit();
			this.VstoSmartTags.BeginInit();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void EndInitialization()
		{
			this.VstoSmartTags.EndInit();
			this.CustomTaskPanes.EndInit();
			this.EndInit();
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeControls()
		{
			CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
			VstoSmartTags = Globals.Factory.CreateSmartTagCollection(null, null, "VstoSmartTags", "VstoSmartTags", this);
		}

        [System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		private void InitializeComponents()
		{
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		private bool NeedsFill(string MemberName)
		{
			return this.DataHost.NeedsFill(this, MemberName);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "18.0.0.0")]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void OnShutdown()
		{
			((System.IDisposable)(this.VstoSmartTags)).Dispose();
			((System.IDisposable)(this.CustomTaskPanes)).Dispose();
			base.OnShutdown();
		}

		#endregion
		#endregion
    }
}
