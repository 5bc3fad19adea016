/*
 * Shows lookup results in a WPF pane for the Excel add-in. The pane has a read-only DataGrid with
 * a frozen first column that holds row numbers and a settings button, a status footer, and an
 * overlay for the idle, searching, empty and error states. Apply is the entry point: it rebuilds
 * or recolours the columns, binds the rows and fills the footer, then reports a width measured
 * after layout through PreferredWidthChanged. Column widths, column colours and the table's left
 * offset round-trip through AddInSettings; colours and offset are stored per active profile. Popup
 * menus close on a captured outside click or when another process takes the foreground.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using BrareLor.Core;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using UserControl = System.Windows.Controls.UserControl;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// Owns every visual it shows and wires its own handlers, so teardown is explicit. Dispose or
    /// PrepareForExcelShutdown sets _disposed, and after that Apply, the width measurement and its
    /// queued retries all return without touching the grid. Commands the pane cannot carry out
    /// itself leave through the five public events.
    /// </summary>
    internal sealed class LookupPaneControl : UserControl, IDisposable
    {
        /// <summary>
        /// Delay before the searching spinner appears. If a result replaces the Searching state
        /// within 160 ms, StopSpinner halts the timer and the dots are never shown.
        /// </summary>
        private static readonly TimeSpan SpinnerDelay = TimeSpan.FromMilliseconds(160);

        /// <summary>
        /// Grip geometry: three 3 px dots with 4 px gaps after the first two give a 3*3 + 2*4 = 17
        /// px tall column of dots. Its opacity moves between the rest and hover values.
        /// </summary>
        private const double GripDotSize = 3;
        private const double GripDotGap = 4;
        private const double GripRestOpacity = 0.75;
        private const double GripHoverOpacity = 1;
        /// <summary>
        /// Top margin of the message overlay, so the header row stays visible above an empty, error
        /// or idle message.
        /// </summary>
        private const double HeaderHeight = 25;
        /// <summary>
        /// Transparent padding wrapped around every popup shell, so the drop shadow (blur 14) has
        /// room inside a popup that allows transparency. The pane menu is then pulled back by -12
        /// horizontally and -6 vertically so the drawn shell lines up with the pane.
        /// </summary>
        private const double MenuShadowGutter = 12;
        private const string AccentHex = "#266C87";
        private const string AccentHoverHex = "#1F5C73";
        private const string LineHex = "#D9E0EA";
        private const string HoverHex = "#F1F5F9";

        private static readonly Brush PanelBrush = Freeze("#FFFFFF");     // Row shell
        private static readonly Brush SurfaceBrush = Freeze("#FFFFFF");   // Nominal composite row white
        private static readonly Brush SubtleBrush = Freeze("#FFFFFF");

        private static readonly Brush InkBrush = Freeze("#000000");
        private static readonly Brush MutedBrush = Freeze("#52606D");
        private static readonly Brush LineBrush = Freeze("#BFD0DC");
        private static readonly Brush TableBorderBrush = Freeze("#526F7C");
        private static readonly Brush HeaderBrush = Freeze("#CFE3EC");    // Header fill
        private static readonly Brush HeaderInkBrush = Freeze("#052F42"); // Header text
        private static readonly Brush HeaderRuleBrush = Freeze("#93AAB6"); // Header border
        // Always-visible data-cell row guides. The control rail frame remains
        // the outer chrome, but the data cells need their own scan lines.
        private static readonly Brush GridLineBrush = Freeze("#CDD8E0");
        private static readonly Brush FooterBrush = Freeze("#F2F4F6");
        // Column dividers reuse the HeaderRuleBrush value so the guideline in the
        // body aligns visually with the one running through the header row.
        private static readonly Brush ColumnRuleBrush = HeaderRuleBrush;
        private static readonly Brush ErrorBrush = Freeze("#B3261E");     // Lookup failed
        private static readonly Brush WarnBrush = Freeze("#8A5B00");      // "1st of N"
        private static readonly Brush SelectedBrush = Freeze("#C9E6EF");  // Solid cell prints opaque on white
        private static readonly Brush OverlayBrush = Freeze("#F2FFFFFF"); // Empty/Error overlay panel
        private static readonly Brush DotBrush = Freeze(AccentHex);       // Spinner dots
        private static readonly Brush GripDotBrush = Freeze("#6B7F8C");   // Splitter grip dots (between Muted and Line)
        private static readonly Brush MenuInkBrush = Freeze("#1F2933");
        private static readonly Brush MenuMutedBrush = Freeze("#5E6A78");
        private static readonly Brush MenuLineBrush = Freeze("#C9D3DF");
        private static readonly Brush MenuIconBrush = Freeze("#5E6A78");
        private static readonly Brush MenuHoverBrush = Freeze("#E8F3F7");
        private static readonly Brush DisabledInkBrush = Freeze("#A8B4BD");
        /// <summary>
        /// Five single-space headers used only when the grid has no columns yet. They give the
        /// idle, empty and error overlays a header band and column shapes to sit over. ColumnsMatch
        /// compares them ordinally like any other headers.
        /// </summary>
        private static readonly string[] IdleHeaders = new[] { " ", " ", " ", " ", " " };

        private readonly DataGrid _grid = new DataGrid();
        /// <summary>
        /// Bordered, left-aligned container for the grid and footer. Its left margin carries the
        /// table offset.
        /// </summary>
        private readonly RoundedFrame _tableFrame = new RoundedFrame();
        /// <summary>
        /// Narrow 8 px drag band placed just left of _tableFrame. Dragging it changes
        /// _tableLeftOffset, and a double-click resets the offset to 0.
        /// </summary>
        private readonly Border _tableOffsetGrip = new Border();
        private UIElement _gripDots;
        /// <summary>
        /// The frozen rail column currently in the grid. IsFillerColumn compares by reference, and
        /// each column rebuild replaces this field with a new instance.
        /// </summary>
        private DataGridColumn _fillerColumn;
        /// <summary>
        /// The single settings button. It is reused as the header of every rail column that
        /// CreateFillerColumn makes, so it moves to the new column when columns are rebuilt.
        /// </summary>
        private readonly Border _menuButton = new Border();
        private Popup _menuPopup;
        private bool _menuButtonConfigured;
        private FrameworkElement _menuShell;
        private const double MenuButtonSize = 18;
        private const double MenuButtonSideGap = 5;
        private const double FillerWidth = 28;
        private const double FrameBorder = 1;
        private bool _tableOffsetEnabled;
        private bool _draggingTableOffset;
        private Point _dragStart;
        private int _dragStartOffset;
        /// <summary>
        /// Whole-pixel left offset of the table. While dragging it is updated live and clamped by
        /// ClampTableOffset, and it is saved only when a drag or reset finishes, or when the
        /// profile changes.
        /// </summary>
        private int _tableLeftOffset;
        /// <summary>
        /// Text of the last double-clicked cell, kept as a fallback for GetSelectedCellText. Apply
        /// clears it because it belongs to the previous result.
        /// </summary>
        private string _lastClickedCellText;
        private bool _disposed;
        private readonly Border _messagePanel = new Border();
        private readonly TextBlock _messageTitle = new TextBlock();
        private readonly TextBlock _messageBody = new TextBlock();
        private readonly StackPanel _spinner = new StackPanel();
        private readonly DispatcherTimer _searchDelay = new DispatcherTimer();
        private readonly TextBlock _statusLine = new TextBlock();
        private readonly TextBlock _statusRight = new TextBlock();
        private readonly Style _cellTextStyle = CreateCellTextStyle();
        private readonly Style _baseCellStyle = CreateCellStyle();
        /// <summary>
        /// Cache of tinted cell styles keyed by palette colour name, ignoring case. Each colour
        /// builds its style once and shares it across columns and rebuilds.
        /// </summary>
        private readonly Dictionary<string, Style> _tintedCellStyles =
            new Dictionary<string, Style>(StringComparer.OrdinalIgnoreCase);

        // Column-colour menu state, kept apart from the settings menu's. The
        // colour menu belongs to the active profile because a column colour is
        // part of how that source is read.
        private DispatcherTimer _colorFocusWatch;
        /// <summary>
        /// A 14 px swatch with a 3 px margin on each side fills a 20 px cell. The swatch
        /// WrapPanel's MaxWidth of ColorSwatchCell * 4 = 80 px therefore wraps after four swatches
        /// per line.
        /// </summary>
        private const double ColorSwatchSize = 14;
        private const double ColorSwatchCell = 20;
        private Popup _colorPopup;
        private FrameworkElement _colorShell;
        private DispatcherTimer _focusWatch;
        private Popup _dockPopup;
        /// <summary>
        /// Used only by IsOwnProcessInForeground, which the two focus-watch timers use to close
        /// menus once another application takes the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        /// <summary>
        /// Last view passed to Apply. It starts as Idle so the menu and spinner checks never see
        /// null before the first Apply.
        /// </summary>
        private LookupResultView _current = LookupResultView.Idle();

        /// <summary>
        /// Order matters here. The offset is loaded before BuildLayout because BuildBody calls
        /// ApplyTableOffset. _tableOffsetEnabled is still false at that point, so the table starts
        /// at margin 0 until ApplyTableLayout enables the grip. The closing Apply(Idle) builds the
        /// placeholder columns and shows the "Select a cell" prompt.
        /// </summary>
        public LookupPaneControl()
        {
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Background = PanelBrush;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            _tableLeftOffset = LoadTableOffset();
            _searchDelay.Interval = SpinnerDelay;
            _searchDelay.Tick += OnSearchDelayElapsed;
            SizeChanged += OnPaneSizeChanged;
            Content = BuildLayout();
            Apply(LookupResultView.Idle());
        }

        public event EventHandler WriteToSheetRequested;
        public event EventHandler RefreshRequested;
        public event EventHandler ExpandRequested;
        public event EventHandler SettingsRequested;
        public event EventHandler<PaneWidthEventArgs> PreferredWidthChanged;

        public LookupResultView Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Full teardown. It detaches every handler, empties the visual tree and drops all
        /// subscribers. The DataGridColumnHeader handlers added in ConfigureGrid sit on this grid's
        /// header style and go with it.
        /// </summary>
        public void Dispose()
        {
            // Idempotent: a second call, or a call after PrepareForExcelShutdown has set the flag,
            // returns at once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _searchDelay.Stop();
            _searchDelay.Tick -= OnSearchDelayElapsed;
            SizeChanged -= OnPaneSizeChanged;
            _grid.MouseDoubleClick -= OnGridMouseDoubleClick;
            _grid.KeyDown -= OnGridKeyDown;
            _tableOffsetGrip.MouseLeftButtonDown -= OnTableOffsetMouseDown;
            _tableOffsetGrip.MouseMove -= OnTableOffsetMouseMove;
            _tableOffsetGrip.MouseLeftButtonUp -= OnTableOffsetMouseUp;
            _tableOffsetGrip.LostMouseCapture -= OnTableOffsetLostCapture;
            _draggingTableOffset = false;
            if (_tableOffsetGrip.IsMouseCaptured)
            {
                _tableOffsetGrip.ReleaseMouseCapture();
            }

            _menuButton.PreviewMouseLeftButtonDown -= OnMenuButtonPress;
            _menuButton.PreviewMouseLeftButtonUp -= OnMenuButtonSwallow;
            _menuButton.PreviewMouseRightButtonDown -= OnMenuButtonSwallow;
            // HidePaneMenu also closes the move-panel submenu and stops the foreground watch
            // before the menu popup is taken apart below.
            HidePaneMenu();

            if (_menuPopup != null)
            {
                _menuPopup.IsOpen = false;
                _menuPopup.Child = null;
                _menuPopup.PlacementTarget = null;
                _menuPopup = null;
            }

            // ItemsSource is cleared before Columns so the grid is not left generating cells for
            // columns that are being removed. The ScrollBar resource key is the one ConfigureGrid
            // set.
            _grid.ItemsSource = null;
            _grid.Columns.Clear();
            _grid.Resources.Remove(typeof(ScrollBar));
            _tableFrame.Child = null;
            _messagePanel.Child = null;
            Content = null;

            WriteToSheetRequested = null;
            RefreshRequested = null;
            ExpandRequested = null;
            SettingsRequested = null;
            PreferredWidthChanged = null;
        }

        /// <summary>
        /// Lighter shutdown path. It stops timers, drag capture and the pane menu, and drops
        /// subscribers, but leaves the visual tree, columns and grid handlers in place. Because it
        /// sets _disposed, a later Dispose call returns immediately.
        /// </summary>
        public void PrepareForExcelShutdown()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _searchDelay.Stop();
            _searchDelay.Tick -= OnSearchDelayElapsed;
            SizeChanged -= OnPaneSizeChanged;
            _draggingTableOffset = false;
            if (_tableOffsetGrip.IsMouseCaptured)
            {
                _tableOffsetGrip.ReleaseMouseCapture();
            }

            HidePaneMenu();
            WriteToSheetRequested = null;
            RefreshRequested = null;
            ExpandRequested = null;
            SettingsRequested = null;
            PreferredWidthChanged = null;
        }

        /// <summary>Enables the offsettable lookup table layout, including the drag grip.</summary>
        public void ApplyTableLayout(bool canOffsetTable)
        {
            // A connection's offset belongs to that connection. Reload rather
            // than keeping the offset of the previous lookup.
            _tableOffsetEnabled = canOffsetTable;
            _tableLeftOffset = LoadTableOffset();
            // With canOffsetTable false, ApplyTableOffset puts the frame at margin 0 and collapses
            // the grip, whatever offset was loaded.
            ApplyTableOffset();
        }

        /// <summary>Width of the control rail and every data column once actually laid out, or 0 if unknown.</summary>
        public double MeasurePreferredWidth()
        {
            // Worked example: a rail plus data columns laid out at 120 and 80 px gives 120 + 80 +
            // 78 = 278. The rail's own width is not summed, and a fixed 78 is added to the data
            // columns. Callers treat 0 as "not measured yet".
            if (_disposed)
            {
                return 0;
            }

            // Never guess from headers alone: if a row is showing, its grid can
            // momentarily report no column widths. Returning 0 means unmeasured.
            if (_grid.ItemsSource == null || _grid.Columns.Count == 0)
            {
                return 0;
            }

            double width = 0;
            foreach (DataGridColumn column in _grid.Columns)
            {
                if (IsFillerColumn(column))
                {
                    continue;
                }

                double actual = column.ActualWidth;
                if (double.IsNaN(actual) || actual <= 0)
                {
                    // A single column without a positive width means layout has not finished, so
                    // the whole measurement is abandoned rather than under-reported.
                    return 0;
                }

                width += actual;
            }

            return width + 78;
        }

        /// <summary>
        /// Keyboard selection and focus changes can advance the DataGrid
        /// horizontally. Reasserting the left edge after a result load keeps
        /// the control rail in view.
        /// </summary>
        private void ScrollToTop()
        {
            // Both axes are reset, because cell focus from the previous result can leave the view
            // scrolled down as well as right.
            ScrollViewer scroller = FindScrollViewer(_grid);
            if (scroller == null)
            {
                return;
            }

            scroller.ScrollToTop();
            scroller.ScrollToLeftEnd();
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found, parents before deeper
        /// descendants. For the DataGrid this finds the viewer in its own template before any
        /// nested one.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root == null)
            {
                return null;
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int index = 0; index < count; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                ScrollViewer scroller = child as ScrollViewer;
                if (scroller != null)
                {
                    return scroller;
                }

                scroller = FindScrollViewer(child);
                if (scroller != null)
                {
                    return scroller;
                }
            }

            return null;
        }

        /// <summary>
        /// A null result is ignored and the previous view stays on screen. Only the Results state
        /// with at least one row counts as having rows; every other case shows the overlay.
        /// </summary>
        public void Apply(LookupResultView result)
        {
            if (_disposed)
            {
                return;
            }

            if (result == null)
            {
                return;
            }

            _current = result;
            bool hasRows = result.State == LookupPaneState.Results && result.Rows.Count > 0;

            if (hasRows)
            {
                // Columns must exist before ItemsSource is set, because each data column binds by
                // index ("[0]", "[1]", ...) into the row. Row numbering is also applied before
                // binding, so the rail's DisplayIndex binding reads the numbers on first render.
                BuildColumns(result.Headers);
                PaneFooterText.NumberRows(result.Rows);
                _grid.ItemsSource = result.Rows;
                StopSpinner();
                _messagePanel.Visibility = Visibility.Collapsed;
                ScrollToTop();
            }
            else
            {
                // Columns are only seeded when empty. Otherwise an error or empty view keeps the
                // previous lookup's headers, and the overlay covers the body beneath them.
                if (_grid.Columns.Count == 0)
                {
                    BuildColumns(IdleHeaders);
                }

                // While searching, the previous rows stay bound under the overlay. Idle, Empty,
                // Error and zero-row Results all unbind them.
                if (result.State != LookupPaneState.Searching)
                {
                    _grid.ItemsSource = null;
                }

                _messagePanel.Visibility = Visibility.Visible;
                ApplyMessage(result);
                // Empty text collapses its block, so the Searching state, which blanks both lines,
                // leaves only the spinner centred in the overlay.
                _messageTitle.Visibility = _messageTitle.Text.Length == 0
                    ? Visibility.Collapsed : Visibility.Visible;
                _messageBody.Visibility = _messageBody.Text.Length == 0
                    ? Visibility.Collapsed : Visibility.Visible;
            }

            _grid.Visibility = Visibility.Visible;
            _tableFrame.Visibility = Visibility.Visible;
            ApplyTableOffset();
            // Any remembered click text came from the previous result's cells, so it must not
            // survive into this one.
            _lastClickedCellText = null;

            _statusLine.Text = PaneFooterText.BuildFooterLeft(result);
            _statusRight.Text = PaneFooterText.BuildFooterRight(result);
            // A truncated result draws the right-hand footer text in the warning colour. Otherwise
            // it uses the muted colour.
            _statusRight.Foreground = result.Truncated ? WarnBrush : MutedBrush;

            RequestWidthUpdate(hasRows);
        }

        private void RequestWidthUpdate(bool hasRows)
        {
            if (_disposed)
            {
                return;
            }

            // The handler is read once here. Subscribers added after this call are not reached by
            // the retries already queued.
            EventHandler<PaneWidthEventArgs> handler = PreferredWidthChanged;
            if (handler == null || !hasRows)
            {
                return;
            }

            // The grid re-measures asynchronously after new columns and rows are
            // set, so column widths are not readable synchronously. Retry on the
            // dispatcher rather than leaving the pane at its default width.
            ScheduleWidthMeasure(handler, 3);
        }

        /// <summary>
        /// Each attempt runs at Loaded priority, after the dispatcher has handled pending layout.
        /// With attemptsLeft = 3, the attempts run as 3, 2 and 1; the third does not reschedule, so
        /// at most three measurements are made per request. Once an attempt measures a positive
        /// width, the event is raised once and the chain ends.
        /// </summary>
        private void ScheduleWidthMeasure(EventHandler<PaneWidthEventArgs> handler, int attemptsLeft)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
            {
                if (_disposed)
                {
                    return;
                }

                double measured = MeasurePreferredWidth();
                if (measured > 0)
                {
                    handler(this, new PaneWidthEventArgs(measured));
                    return;
                }

                if (attemptsLeft > 1)
                {
                    ScheduleWidthMeasure(handler, attemptsLeft - 1);
                }
            }));
        }

        /// <summary>Text of the selected, else the last clicked, result cell.</summary>
        public string GetSelectedCellText()
        {
            // The first selected cell wins. With no selection, the grid's current cell is used,
            // and empty or missing text falls through to the remembered double-click text, which
            // may also be null.
            string selected = GetCellText(_grid.SelectedCells.Count > 0 ? _grid.SelectedCells[0] : _grid.CurrentCell);
            if (!string.IsNullOrEmpty(selected))
            {
                return selected;
            }

            return _lastClickedCellText;
        }

        private string GetCellText(DataGridCellInfo cell)
        {
            if (!cell.IsValid)
            {
                return null;
            }

            LookupRowView row = cell.Item as LookupRowView;
            return GetCellText(row, cell.Column);
        }

        private string GetCellText(DataGridCell cell)
        {
            if (cell == null)
            {
                return null;
            }

            // A realised cell's DataContext is its row item, so this resolves the same
            // LookupRowView the bindings read.
            LookupRowView row = cell.DataContext as LookupRowView;
            return GetCellText(row, cell.Column);
        }

        private string GetCellText(LookupRowView row, DataGridColumn column)
        {
            if (row == null || column == null || IsFillerColumn(column))
            {
                return null;
            }

            // Column 0 is the frozen control rail, so data columns are offset by one.
            int index = _grid.Columns.IndexOf(column) - 1;
            if (index < 0 || index >= row.Values.Count)
            {
                return null;
            }

            return row[index];
        }

        private void ApplyMessage(LookupResultView result)
        {
            // Results with no rows is not listed here, so it falls to the default branch and shows
            // the idle "Select a cell" prompt. Each branch sets its own title colour because the
            // same TextBlock serves every state.
            switch (result.State)
            {
                case LookupPaneState.Searching:
                    _messageTitle.Text = string.Empty;
                    _messageBody.Text = string.Empty;
                    ShowSpinnerAfterDelay();
                    break;
                case LookupPaneState.Empty:
                    StopSpinner();
                    // PaneFooterText.Quote formats the searched value for the title.
                    _messageTitle.Text = "No match for " + PaneFooterText.Quote(result.Value);
                    _messageTitle.Foreground = InkBrush;
                    _messageBody.Text = "Check for extra spaces or a different code format in the source file.";
                    break;
                case LookupPaneState.Error:
                    StopSpinner();
                    _messageTitle.Text = "Lookup failed";
                    _messageTitle.Foreground = ErrorBrush;
                    _messageBody.Text = result.Message;
                    break;
                default:
                    StopSpinner();
                    _messageTitle.Text = "Select a cell";
                    _messageTitle.Foreground = MutedBrush;
                    _messageBody.Text = "Its matching records appear here.";
                    break;
            }
        }

        private void ShowSpinnerAfterDelay()
        {
            // An already visible spinner is left running, so repeated Searching views do not make
            // it flicker. Otherwise the timer restarts, so the 160 ms delay counts from the latest
            // request.
            if (_spinner.Visibility == Visibility.Visible)
            {
                return;
            }

            _searchDelay.Stop();
            _searchDelay.Start();
        }

        private void StopSpinner()
        {
            _searchDelay.Stop();
            _spinner.Visibility = Visibility.Collapsed;
        }

        private void OnPaneSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only a width change can make the current offset leave too little of the table
            // visible. The re-clamped value is applied but not saved, so widening the pane again
            // does not bring back the previous offset.
            if (!e.WidthChanged)
            {
                return;
            }

            int clamped = ClampTableOffset(_tableLeftOffset);
            if (clamped == _tableLeftOffset)
            {
                return;
            }

            _tableLeftOffset = clamped;
            ApplyTableOffset();
        }

        private void OnSearchDelayElapsed(object sender, EventArgs e)
        {
            // The timer is one-shot in effect. The state check covers a view that changed to
            // something other than Searching before the tick was handled.
            _searchDelay.Stop();
            if (_current != null && _current.State == LookupPaneState.Searching)
            {
                _spinner.Visibility = Visibility.Visible;
            }
        }

        private void BuildColumns(IList<string> headers)
        {
            // Colours are read from settings on every call, so a colour saved from the menu or
            // from elsewhere appears on the next Apply even when the columns are unchanged.
            Dictionary<string, string> marks = LoadColumnColors();

            if (ColumnsMatch(headers))
            {
                // Refreshing the same lookup does not need a fresh column tree,
                // yet a colour chosen just now still has to land on it.
                RecolorColumns(marks);
                return;
            }

            // Widths are keyed by header text alone, so any source with a column of the same name
            // reuses that remembered width.
            Dictionary<string, double> savedWidths = LoadColumnWidths();
            _grid.Columns.Clear();
            _grid.Columns.Add(CreateFillerColumn());
            // Example: headers ["Code", "Name"] produce grid columns rail, Code bound to "[0]" and
            // Name bound to "[1]". Code gets its saved pixel width if it has a positive one;
            // otherwise it is Auto. MinWidth 44 applies either way.
            for (int index = 0; index < headers.Count; index++)
            {
                string header = headers[index];
                double width;
                DataGridTextColumn column = new DataGridTextColumn
                {
                    Header = header,
                    Binding = new Binding("[" + index.ToString(CultureInfo.InvariantCulture) + "]"),
                    Width = savedWidths.TryGetValue(header, out width) && width > 0
                        ? new DataGridLength(width, DataGridLengthUnitType.Pixel)
                        : DataGridLength.Auto,
                    MinWidth = 44,
                    ElementStyle = _cellTextStyle
                };
                string marked;
                ApplyColumnColor(column, marks.TryGetValue(header, out marked) ? marked : null);
                _grid.Columns.Add(column);
            }
        }

        private void ApplyColumnColor(DataGridColumn column, string colorName)
        {
            // Any name that ColumnPalette.Find does not recognise, including null, falls back to
            // the plain base style and removes an existing tint.
            ColumnColor mark = ColumnPalette.Find(colorName);
            column.CellStyle = mark == null ? _baseCellStyle : TintedCellStyle(mark);
        }

        private Style TintedCellStyle(ColumnColor color)
        {
            Style style;
            // Example: two columns marked with the same colour name, in any letter case, share one
            // style object, built on the first request.
            if (_tintedCellStyles.TryGetValue(color.Name, out style))
            {
                return style;
            }

            // BasedOn keeps padding, borders, hover and selection identical to
            // the plain column; only the resting fill is overridden. A local
            // Background setter would beat the inherited selection trigger.
            style = new Style(typeof(DataGridCell), _baseCellStyle);
            // Freeze throws if the palette's fill string is not a colour that ColorConverter can
            // parse.
            style.Setters.Add(new Setter(Control.BackgroundProperty, Freeze(color.Fill)));
            _tintedCellStyles[color.Name] = style;
            return style;
        }

        /// <summary>The active profile's marks, empty when none are set.</summary>
        private static Dictionary<string, string> LoadColumnColors()
        {
            return ColumnPalette.Parse(
                AddInSettings.Load().FindActiveProfile()?.ColumnColors);
        }

        private static Dictionary<string, double> LoadColumnWidths()
        {
            // Widths live in one shared setting, not per profile, unlike offsets and colours.
            return PaneDisplayState.ReadWidths(AddInSettings.Load().PaneColumnWidths);
        }

        /// <summary>
        /// Example: five headers need exactly six grid columns. Column 0 must be the current rail
        /// instance, and columns 1 to 5 must carry the same header strings in order, compared
        /// case-sensitively. Any difference triggers a full rebuild, which discards user-resized
        /// widths that have not been saved.
        /// </summary>
        private bool ColumnsMatch(IList<string> headers)
        {
            if (_grid.Columns.Count != headers.Count + 1)
            {
                return false;
            }

            if (!IsFillerColumn(_grid.Columns[0]))
            {
                return false;
            }

            for (int index = 0; index < headers.Count; index++)
            {
                if (!string.Equals(_grid.Columns[index + 1].Header as string, headers[index], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        private DataGridTextColumn CreateFillerColumn()
        {
            // A new rail column is made on every rebuild. Its header is the shared settings
            // button, and its cells bind the row's DisplayIndex. It is 28 px wide, read-only and
            // not sortable, and uses its own header, text and cell styles.
            _fillerColumn = new DataGridTextColumn
            {
                Header = BuildMenuButton(),
                Binding = new Binding("DisplayIndex"),
                Width = new DataGridLength(FillerWidth),
                IsReadOnly = true,
                CanUserSort = false,
                HeaderStyle = CreateControlRailHeaderStyle(),
                ElementStyle = CreateFillerTextStyle(),
                CellStyle = CreateControlRailCellStyle()
            };
            return (DataGridTextColumn)_fillerColumn;
        }

        private bool IsFillerColumn(DataGridColumn column)
        {
            // Identity test: a rail column left over from an earlier rebuild no longer counts as
            // the rail.
            return column != null && column == _fillerColumn;
        }

        /// <summary>
        /// Paint every data column; used when a colour changes while the same
        /// lookup is on screen, where BuildColumns would rebuild for nothing.
        /// </summary>
        private void RecolorColumns(Dictionary<string, string> marks)
        {
            // Only data columns with string headers are touched. Columns that have no mark go back
            // to the base style, so a removed colour disappears without a rebuild.
            foreach (DataGridColumn column in _grid.Columns)
            {
                if (IsFillerColumn(column))
                {
                    continue;
                }

                string header = column.Header as string;
                if (header == null)
                {
                    continue;
                }

                string marked;
                ApplyColumnColor(column, marks.TryGetValue(header, out marked) ? marked : null);
            }
        }

        private void OnGridKeyDown(object sender, KeyEventArgs e)
        {
            // F5 and Ctrl+Enter are handled here and marked handled. Enter without Ctrl, and every
            // other key, is left to the DataGrid.
            if (e.Key == Key.F5)
            {
                Raise(RefreshRequested);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                Raise(ExpandRequested);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Null-safe raise with the pane as sender. It reads the event field once, so a handler
        /// detached during the call does not cause a null reference.
        /// </summary>
        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private UIElement BuildLayout()
        {
            // One star-sized row gives the body the whole pane height, which lets the grid row
            // inside the table take the remaining space above the footer.
            return new Grid
            {
                Background = PanelBrush,
                SnapsToDevicePixels = true,
                RowDefinitions = { new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } },
                Children = { BuildBody() }
            };
        }

        private UIElement BuildTableFooter()
        {
            // The footer sits inside the table frame below the grid host, so the overlay never
            // covers it and it moves with the table offset.
            Border band = new Border
            {
                Background = FooterBrush,
                BorderBrush = GridLineBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(8, 2, 8, 2),
                SnapsToDevicePixels = true
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The badge and right-hand text size to their content, and the middle status text
            // takes the rest. When space runs out, only the left status line is trimmed with an
            // ellipsis.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            UIElement badge = BuildReadOnlyBadge();
            Grid.SetColumn(badge, 0);
            _statusLine.FontSize = 10;
            _statusLine.Foreground = MutedBrush;
            _statusLine.TextTrimming = TextTrimming.CharacterEllipsis;
            _statusLine.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_statusLine, 1);
            _statusRight.FontSize = 10;
            _statusRight.Foreground = MutedBrush;
            _statusRight.Margin = new Thickness(12, 0, 0, 0);
            _statusRight.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_statusRight, 2);

            grid.Children.Add(badge);
            grid.Children.Add(_statusLine);
            grid.Children.Add(_statusRight);
            band.Child = grid;
            return band;
        }

        private UIElement BuildReadOnlyBadge()
        {
            // Read-only marker for the footer: a drawn padlock and the word "Read-only" at the
            // footer's 10 pt size, with the tooltip text attached.
            StackPanel panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                ToolTip = "BrareLor only ever reads. No lookup can change the database."
            };

            panel.Children.Add(BuildPadlock());
            panel.Children.Add(new TextBlock
            {
                Text = "Read-only",
                FontSize = 10,
                Foreground = MutedBrush,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            return panel;
        }

        private static UIElement BuildPadlock()
        {
            // Drawn on an 8x10 grid. The shackle arc is aligned to the top and the 6 px body to
            // the bottom, so they overlap by about a pixel where the arc ends at y = 4.
            Grid padlock = new Grid
            {
                Width = 8,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true
            };

            Path shackle = new Path
            {
                Stroke = MutedBrush,
                StrokeThickness = 1,
                Data = Geometry.Parse("M 1.5,4 L 1.5,2.5 A 2.5,2.5 0 0 1 6.5,2.5 L 6.5,4"),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                SnapsToDevicePixels = true
            };

            Border body = new Border
            {
                Width = 8,
                Height = 6,
                CornerRadius = new CornerRadius(1),
                Background = MutedBrush,
                VerticalAlignment = VerticalAlignment.Bottom,
                SnapsToDevicePixels = true
            };

            padlock.Children.Add(shackle);
            padlock.Children.Add(body);
            return padlock;
        }

        private UIElement BuildBody()
        {
            // The 8 px margin surrounds the whole table. The frame and the grip share this grid's
            // single cell and are positioned only by their left margins.
            Grid container = new Grid
            {
                Background = PanelBrush,
                Margin = new Thickness(8)
            };

            // Grid styles and handlers are set up before the grid joins the frame, so they are in
            // place from its first layout.
            ConfigureGrid();
            _tableFrame.BorderBrush = TableBorderBrush;
            _tableFrame.BorderThickness = new Thickness(FrameBorder);
            _tableFrame.CornerRadius = new CornerRadius(3);
            _tableFrame.Background = SurfaceBrush;
            _tableFrame.SnapsToDevicePixels = true;
            _tableFrame.UseLayoutRounding = true;
            // Left alignment makes the frame keep its own width and start at its left margin,
            // which is what the offset changes.
            _tableFrame.HorizontalAlignment = HorizontalAlignment.Left;

            Grid tableLayout = new Grid();
            tableLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            tableLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid gridHost = new Grid();
            gridHost.Children.Add(_grid);
            Grid.SetRow(gridHost, 0);
            // The grid host lets the message overlay share the grid's cell and cover the body
            // without covering the footer row.
            tableLayout.Children.Add(gridHost);

            UIElement footer = BuildTableFooter();
            Grid.SetRow(footer, 1);
            tableLayout.Children.Add(footer);

            _tableFrame.Child = tableLayout;

            _tableOffsetGrip.Width = 8;
            _tableOffsetGrip.HorizontalAlignment = HorizontalAlignment.Left;
            _tableOffsetGrip.VerticalAlignment = VerticalAlignment.Stretch;
            _tableOffsetGrip.Background = Brushes.Transparent;
            _tableOffsetGrip.Cursor = Cursors.SizeWE;
            _tableOffsetGrip.ToolTip = "Drag table";
            _tableOffsetGrip.Child = BuildGripDots();
            _tableOffsetGrip.MouseLeftButtonDown += OnTableOffsetMouseDown;
            _tableOffsetGrip.MouseMove += OnTableOffsetMouseMove;
            _tableOffsetGrip.MouseLeftButtonUp += OnTableOffsetMouseUp;
            _tableOffsetGrip.LostMouseCapture += OnTableOffsetLostCapture;

            container.Children.Add(_tableFrame);
            // Added after the frame, so the grip is drawn above the frame where the two meet.
            container.Children.Add(_tableOffsetGrip);
            ApplyTableOffset();

            _messagePanel.Background = OverlayBrush;
            _messagePanel.BorderThickness = new Thickness(0);
            _messagePanel.Padding = new Thickness(24, 0, 24, 0);
            _messagePanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            _messagePanel.VerticalAlignment = VerticalAlignment.Stretch;
            // Overlay padding keeps wrapped message text 24 px from either side, and the body text
            // is capped at 320 px wide.
            _messagePanel.Margin = new Thickness(0, HeaderHeight, 0, 0);
            StackPanel copy = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _messageTitle.FontSize = 13;
            _messageTitle.FontWeight = FontWeights.SemiBold;
            _messageTitle.Foreground = InkBrush;
            _messageTitle.TextAlignment = TextAlignment.Center;
            _messageTitle.HorizontalAlignment = HorizontalAlignment.Center;
            _messageBody.FontSize = 11.5;
            _messageBody.Foreground = MutedBrush;
            _messageBody.TextWrapping = TextWrapping.Wrap;
            _messageBody.TextAlignment = TextAlignment.Center;
            _messageBody.HorizontalAlignment = HorizontalAlignment.Center;
            _messageBody.MaxWidth = 320;
            _messageBody.Margin = new Thickness(0, 5, 0, 0);
            BuildSpinner();
            copy.Children.Add(_spinner);
            copy.Children.Add(_messageTitle);
            copy.Children.Add(_messageBody);
            _messagePanel.Child = copy;

            gridHost.Children.Add(_messagePanel);
            Grid.SetRow(container, 0);
            return container;
        }

        /// <summary>
        /// Carries the clamped whole-pixel left offset on the bordered table
        /// container itself, with a hit target on the grip band directly
        /// beside it.
        /// </summary>
        private void ApplyTableOffset()
        {
            // Example: an offset of 40 puts the frame at margin 40 and the 8 px grip at margin 32,
            // so the grip covers x = 32 to 40, directly left of the frame. When disabled, the
            // frame sits at 0 and the grip is collapsed.
            int left = _tableOffsetEnabled ? ClampTableOffset(_tableLeftOffset) : 0;
            _tableFrame.Margin = new Thickness(left, 0, 0, 0);

            _tableOffsetGrip.Margin = new Thickness(left - _tableOffsetGrip.Width, 0, 0, 0);
            _tableOffsetGrip.Visibility = _tableOffsetEnabled && _tableFrame.Visibility == Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Before the first layout, ActualWidth is 0, so the method falls back to RenderSize. A
        /// pane narrower than MinTableVisibleWidth only enforces the maximum offset. Otherwise
        /// PaneDisplayState.ClampOffset decides from the width, the maximum offset and the minimum
        /// visible width.
        /// </summary>
        private int ClampTableOffset(int value)
        {
            double width = ActualWidth;
            if (double.IsNaN(width) || width <= 0)
            {
                width = RenderSize.Width;
            }

            if (width < AddInSettings.MinTableVisibleWidth)
            {
                return Math.Min(value, AddInSettings.MaxPaneTableLeftOffset);
            }
            return PaneDisplayState.ClampOffset(value, width, AddInSettings.MaxPaneTableLeftOffset, AddInSettings.MinTableVisibleWidth);
        }

        private void OnTableOffsetMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_tableOffsetEnabled)
            {
                return;
            }

            // A double-click resets the offset instead of starting a drag. The first press of that
            // double-click has already started and finished an ordinary drag.
            if (e.ClickCount == 2)
            {
                ResetTableOffset();
                e.Handled = true;
                return;
            }

            _draggingTableOffset = true;
            // Positions are taken relative to the pane, not the grip, because the grip itself
            // moves during the drag.
            _dragStart = e.GetPosition(this);
            _dragStartOffset = _tableLeftOffset;
            // Capture keeps MouseMove and MouseUp coming to the grip even when the pointer leaves
            // the 8 px band.
            _tableOffsetGrip.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>Snaps the attached table back to its original left edge.</summary>
        private void ResetTableOffset()
        {
            _draggingTableOffset = false;
            if (_tableOffsetGrip.IsMouseCaptured)
            {
                _tableOffsetGrip.ReleaseMouseCapture();
            }

            // The reset is saved at once, under the active profile or as the global offset.
            _tableLeftOffset = 0;
            ApplyTableOffset();
            SaveTableOffset();
        }

        private void OnTableOffsetMouseMove(object sender, MouseEventArgs e)
        {
            if (!_draggingTableOffset || !_tableOffsetEnabled)
            {
                return;
            }

            Point current = e.GetPosition(this);
            // Example: a drag that started at offset 20 and has moved 15.6 px right gives 20 + 16
            // = 36, then clamped. The table follows live, but nothing is saved until the drag
            // finishes.
            _tableLeftOffset = ClampTableOffset(_dragStartOffset + (int)Math.Round(current.X - _dragStart.X));
            ApplyTableOffset();
            e.Handled = true;
        }

        private void OnTableOffsetMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_draggingTableOffset)
            {
                return;
            }

            FinishTableOffsetDrag();
            e.Handled = true;
        }

        /// <summary>
        /// Capture can be lost to another window or to a Release call. Finishing here still saves
        /// the offset. FinishTableOffsetDrag clears the flag before it releases capture, so the
        /// LostMouseCapture that its own release raises is ignored.
        /// </summary>
        private void OnTableOffsetLostCapture(object sender, MouseEventArgs e)
        {
            if (_draggingTableOffset)
            {
                FinishTableOffsetDrag();
            }
        }

        private void FinishTableOffsetDrag()
        {
            _draggingTableOffset = false;
            _tableLeftOffset = ClampTableOffset(_tableLeftOffset);
            ApplyTableOffset();
            if (_gripDots != null)
            {
                // MouseLeave keeps the hover opacity during a drag, so the correct opacity is
                // restored here from where the pointer ended.
                _gripDots.Opacity = _tableOffsetGrip.IsMouseOver ? GripHoverOpacity : GripRestOpacity;
            }

            if (_tableOffsetGrip.IsMouseCaptured)
            {
                _tableOffsetGrip.ReleaseMouseCapture();
            }
            SaveTableOffset();
        }

        private void SaveTableOffset()
        {
            // A named active profile keeps its own offset. Without one, the value goes to the
            // global PaneTableLeftOffset setting.
            AddInSettings settings = AddInSettings.Load();
            LookupProfileEntry active = settings.FindActiveProfile();
            if (active != null && !string.IsNullOrWhiteSpace(active.Name))
            {
                AddInSettings.SaveTableOffset(active.Name, _tableLeftOffset);
                return;
            }
            settings.PaneTableLeftOffset = _tableLeftOffset;
            settings.Save();
        }

        private static int LoadTableOffset()
        {
            AddInSettings settings = AddInSettings.Load();
            // PaneDisplayState.ReadOffset receives the active profile's offset (null when there is
            // no profile), the global offset and the maximum allowed offset.
            return PaneDisplayState.ReadOffset(
                settings.FindActiveProfile()?.TableOffset, settings.PaneTableLeftOffset, AddInSettings.MaxPaneTableLeftOffset);
        }

        private void ConfigureGrid()
        {
            _grid.AutoGenerateColumns = false;
            _grid.CanUserAddRows = false;
            _grid.CanUserDeleteRows = false;
            _grid.CanUserResizeRows = false;
            _grid.IsReadOnly = true;
            _grid.HeadersVisibility = DataGridHeadersVisibility.Column;
            // One frozen column keeps the rail and its settings button in view during horizontal
            // scrolling.
            _grid.FrozenColumnCount = 1;
            // Cell selection is what GetSelectedCellText reads from SelectedCells.
            _grid.SelectionUnit = DataGridSelectionUnit.Cell;
            _grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            _grid.HorizontalGridLinesBrush = GridLineBrush;
            _grid.Background = SurfaceBrush;
            _grid.RowBackground = SurfaceBrush;
            // All three backgrounds are the same brush, so rows do not alternate and only the
            // horizontal grid lines separate them.
            _grid.AlternatingRowBackground = SurfaceBrush;
            _grid.BorderThickness = new Thickness(0);
            _grid.RowHeight = 20;
            _grid.FontSize = 12;
            _grid.SnapsToDevicePixels = true;
            _grid.UseLayoutRounding = true;
            _grid.ColumnHeaderStyle = CreateHeaderStyle();
            _grid.CellStyle = _baseCellStyle;
            _grid.RowStyle = CreateRowStyle();
            _grid.RowHeaderWidth = 0;
            // An implicit ScrollBar style scoped to this grid's resources. Dispose removes the
            // same key.
            _grid.Resources[typeof(ScrollBar)] = ExcelScrollBar.Style;
            _grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _grid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _grid.MouseDoubleClick += OnGridMouseDoubleClick;
            _grid.KeyDown += OnGridKeyDown;
            // Both handlers go on this grid's own header style, so they reach only its headers and
            // go with the pane.
            _grid.ColumnHeaderStyle.Setters.Add(new EventSetter(
                FrameworkElement.SizeChangedEvent,
                new SizeChangedEventHandler(OnColumnHeaderSizeChanged)));
            _grid.ColumnHeaderStyle.Setters.Add(new EventSetter(
                UIElement.PreviewMouseRightButtonDownEvent,
                new MouseButtonEventHandler(OnColumnHeaderRightClick))
            {
                HandledEventsToo = true
            });
        }

        /// <summary>
        /// Fires for every width change of a data header, including the first layout and Auto
        /// columns growing to fit content. SaveColumnWidths skips Auto columns and writes only on a
        /// real change.
        /// </summary>
        private void OnColumnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged)
            {
                return;
            }

            // Only header resize grips affect the lookup table's column widths.
            // Ignore every non-grid visual so opening other Excel panes cannot
            // make this source's remembered column layout follow them.
            DataGridColumnHeader header = sender as DataGridColumnHeader;
            if (header == null || !IsVisualWithin(header, _grid))
            {
                return;
            }

            SaveColumnWidths();
        }

        /// <summary>
        /// Every resizable column the user has set. Already-remembered columns
        /// that are off screen are left exactly as found - a different source
        /// with the same column headers shares these keys.
        /// </summary>
        private void SaveColumnWidths()
        {
            // The existing map is loaded and merged, so widths of columns not on screen are kept.
            Dictionary<string, double> widths = LoadColumnWidths();
            bool changed = false;
            foreach (DataGridColumn column in _grid.Columns)
            {
                if (IsFillerColumn(column))
                {
                    continue;
                }

                // An Auto column is one the user has not touched - keep it on
                // Auto so it sizes to its content rather than a remembered pixel.
                if (column.Width.IsAuto)
                {
                    continue;
                }

                string header = column.Header as string;
                if (header == null)
                {
                    continue;
                }

                // A column that has not been laid out yet has no real width to remember and is
                // skipped.
                double actual = column.ActualWidth;
                if (actual <= 0)
                {
                    continue;
                }

                // Keep one decimal: whole pixels also round-trip, and the width
                // is what the user dragged to rather than a second measurement.
                double width = Math.Round(actual, 1);

                double known;
                if (!widths.TryGetValue(header, out known) || known != width)
                {
                    widths[header] = width;
                    changed = true;
                }
            }

            if (!changed)
            {
                return;
            }

            try
            {
                AddInSettings settings = AddInSettings.Load();
                settings.PaneColumnWidths = PaneDisplayState.EncodeWidths(widths);
                settings.Save();
            }
            catch
            {
                // Unwritable settings only cost the remembered widths, so the
                // pane keeps working for the rest of the session.
            }
        }

        private void OnGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The grid raises MouseDoubleClick for any part of it, so the event source is walked
            // up to a cell.
            DataGridCell cell = FindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject);
            RememberClickedCell(cell);
            // A double-click on a header, its divider, a scroll bar or empty space finds no cell
            // and writes nothing.
            if (cell == null)
            {
                return;
            }

            // The event carries no text. A handler can read it through GetSelectedCellText, which
            // falls back to the text remembered just above. A double-click on a rail cell also
            // reaches this line, though that cell has no remembered text.
            Raise(WriteToSheetRequested);
        }

        private void RememberClickedCell(DependencyObject source)
        {
            DataGridCell cell = FindVisualParent<DataGridCell>(source);
            string text = GetCellText(cell);
            // Empty text is stored as null, so GetSelectedCellText consistently sees "nothing
            // remembered".
            _lastClickedCellText = string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// The walk starts with source itself, so passing a DataGridCell returns that cell
        /// unchanged, as RememberClickedCell relies on.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject source) where T : DependencyObject
        {
            while (source != null)
            {
                T typed = source as T;
                if (typed != null)
                {
                    return typed;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return null;
        }

        /// <summary>
        /// Returns true when ancestor is source itself or lies on its visual parent chain. It is
        /// used to confirm that a header belongs to this pane's grid.
        /// </summary>
        private static bool IsVisualWithin(DependencyObject source, DependencyObject ancestor)
        {
            while (source != null)
            {
                if (source == ancestor)
                {
                    return true;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return false;
        }

        private UIElement BuildGripDots()
        {
            StackPanel dots = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Opacity = GripRestOpacity,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            _gripDots = dots;

            for (int index = 0; index < 3; index++)
            {
                Rectangle dot = new Rectangle
                {
                    Width = GripDotSize,
                    Height = GripDotSize,
                    RadiusX = 1,
                    RadiusY = 1,
                    Fill = GripDotBrush,
                    Margin = index == 2
                        ? new Thickness(0)
                        : new Thickness(0, 0, 0, GripDotGap),
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };
                dots.Children.Add(dot);
            }

            _tableOffsetGrip.MouseEnter += delegate { dots.Opacity = GripHoverOpacity; };
            // During a drag the pointer can leave the band while capture holds, so the dots stay
            // at hover opacity until FinishTableOffsetDrag sets them.
            _tableOffsetGrip.MouseLeave += delegate
            {
                if (!_draggingTableOffset)
                {
                    dots.Opacity = GripRestOpacity;
                }
            };
            return dots;
        }

        private void BuildSpinner()
        {
            _spinner.Orientation = Orientation.Horizontal;
            _spinner.HorizontalAlignment = HorizontalAlignment.Center;
            _spinner.Margin = new Thickness(0, 0, 0, 10);
            _spinner.Visibility = Visibility.Collapsed;

            for (int index = 0; index < 3; index++)
            {
                Ellipse dot = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = DotBrush,
                    Margin = new Thickness(3, 0, 3, 0),
                    Opacity = 0.25
                };

                // Each dot fades from 0.25 to 1 over 600 ms and back, without end. Starts of 0,
                // 200 and 400 ms make the pulse travel across the three dots. The animations keep
                // running while the spinner is collapsed.
                DoubleAnimation pulse = new DoubleAnimation
                {
                    From = 0.25,
                    To = 1.0,
                    Duration = new Duration(TimeSpan.FromMilliseconds(600)),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(index * 200)
                };
                dot.BeginAnimation(OpacityProperty, pulse);
                _spinner.Children.Add(dot);
            }
        }

        /// <summary>
        /// Registered with HandledEventsToo, so it still runs when the header or a child has
        /// already handled the press. Only string-headed data columns of this grid open the colour
        /// menu; the rail and its button header are excluded.
        /// </summary>
        private void OnColumnHeaderRightClick(object sender, MouseButtonEventArgs e)
        {
            DataGridColumnHeader header = sender as DataGridColumnHeader;
            if (header == null || !IsVisualWithin(header, _grid))
            {
                return;
            }

            DataGridColumn column = header.Column;
            if (column == null || IsFillerColumn(column))
            {
                return;
            }

            string columnName = column.Header as string;
            if (columnName == null)
            {
                return;
            }

            // Only one of the pane menu and the colour menu is open at a time.
            HidePaneMenu();
            ShowColorMenu(header, columnName);
            e.Handled = true;
        }

        private void ShowColorMenu(DataGridColumnHeader header, string columnName)
        {
            string current;
            // The current mark comes from the active profile. It is null when the column has no
            // mark or there is no active profile.
            LoadColumnColors().TryGetValue(columnName, out current);

            StackPanel panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            panel.Children.Add(new TextBlock
            {
                Text = columnName,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = MutedBrush,
                Margin = new Thickness(13, 2, 13, 6),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 200
            });

            // MaxWidth wraps the swatches four to a line: four 20 px cells.
            WrapPanel swatches = new WrapPanel { Margin = new Thickness(9, 0, 9, 4), MaxWidth = ColorSwatchCell * 4 };
            // A single space instead of an empty string keeps the label's line height, so the menu
            // does not jump when the first swatch is hovered.
            TextBlock hovered = new TextBlock
            {
                Text = ColumnPalette.Find(current) == null ? " " : ColumnPalette.Find(current).Label,
                FontSize = 11,
                Foreground = MutedBrush,
                Margin = new Thickness(13, 0, 13, 4),
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            foreach (ColumnColor color in ColumnPalette.Colors)
            {
                swatches.Children.Add(CreateColorSwatch(color, columnName, current, hovered));
            }

            panel.Children.Add(swatches);
            panel.Children.Add(hovered);
            panel.Children.Add(new Border { Height = 1, Background = MenuLineBrush, Margin = new Thickness(13, 4, 13, 4) });
            ColumnColor selected = ColumnPalette.Find(current);
            // The "No colour" row is enabled only when the column has a valid mark, since
            // otherwise there is nothing to remove.
            panel.Children.Add(CreateMenuRow("No colour", string.Empty, selected != null, delegate
            {
                SetColumnColor(columnName, null);
            }));

            Border shell = new Border
            {
                Background = SurfaceBrush,
                BorderBrush = MenuLineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = panel,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 14,
                    ShadowDepth = 2,
                    Direction = 270,
                    Opacity = 0.18
                }
            };
            shell.SetValue(TextElement.FontFamilyProperty, new FontFamily("Segoe UI"));
            TextOptions.SetTextFormattingMode(shell, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(shell, TextRenderingMode.ClearType);

            // The popup is created once and reused. Each opening replaces its child and its
            // placement target, the header that was right-clicked.
            if (_colorPopup == null)
            {
                _colorPopup = new Popup
                {
                    StaysOpen = true,
                    AllowsTransparency = true,
                    Placement = PlacementMode.Bottom
                };
                // The Closed handler releases capture and stops the watch however the popup
                // closes. Both calls do nothing when there is nothing left to release.
                _colorPopup.Closed += delegate
                {
                    ReleaseColorMenuCapture();
                    StopWatchingColorFocus();
                };
            }

            _colorPopup.PlacementTarget = header;
            _colorPopup.Child = new Border
            {
                Padding = new Thickness(MenuShadowGutter),
                Background = Brushes.Transparent,
                Child = shell
            };
            _colorPopup.IsOpen = true;
            // Capture is set after the popup opens, so the shell is part of a live popup when the
            // mouse is bound to it.
            CaptureColorMenu(shell);
            StartWatchingColorFocus();
        }

        /// <summary>
        /// A pane that merely loses focus to another application dismisses
        /// the colour menu here, so the user never has to close it by hand to
        /// carry on elsewhere.
        /// </summary>
        private void StartWatchingColorFocus()
        {
            // The 250 ms timer is created once and restarted on each open. It stops itself on the
            // first tick that finds the colour menu closed.
            if (_colorFocusWatch == null)
            {
                _colorFocusWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _colorFocusWatch.Tick += delegate
                {
                    if (!IsColorMenuOpen())
                    {
                        StopWatchingColorFocus();
                        return;
                    }
                    if (!IsOwnProcessInForeground())
                    {
                        HideColorMenu();
                    }
                };
            }

            _colorFocusWatch.Start();
        }

        private void StopWatchingColorFocus()
        {
            if (_colorFocusWatch != null)
            {
                _colorFocusWatch.Stop();
            }
        }

        /// <summary>A round swatch; the chosen colour carries a dark ring.</summary>
        private FrameworkElement CreateColorSwatch(
            ColumnColor color, string columnName, string current, TextBlock hovered)
        {
            // The chosen swatch is matched against the saved name without regard to letter case.
            bool selected = string.Equals(color.Name, current, StringComparison.OrdinalIgnoreCase);
            Border dot = new Border
            {
                Width = ColorSwatchSize,
                Height = ColorSwatchSize,
                CornerRadius = new CornerRadius(7),
                Background = Freeze(color.Swatch),
                Margin = new Thickness(3),
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true
            };
            // An unselected swatch gets a fully transparent border brush and zero thickness, so
            // every swatch keeps the same 14 px size.
            dot.BorderBrush = selected ? InkBrush : Freeze("#00000000");
            dot.BorderThickness = new Thickness(selected ? 2 : 0);

            // Hover sets the label but nothing resets it on leave, so the label shows the last
            // swatch hovered.
            dot.MouseEnter += delegate { hovered.Text = color.Label; };
            dot.MouseLeftButtonUp += delegate { SetColumnColor(columnName, color.Name); };
            return dot;
        }

        private void SetColumnColor(string columnName, string colorName)
        {
            // The menu closes first, so it is gone even if loading or saving settings throws
            // below.
            HideColorMenu();
            try
            {
                LookupProfileEntry profile = AddInSettings.Load().FindActiveProfile();
                if (profile == null)
                {
                    return;
                }

                Dictionary<string, string> marks = ColumnPalette.Parse(profile.ColumnColors);
                // Null (from "No colour") and any name the palette does not know remove the
                // column's entry instead of storing it.
                if (ColumnPalette.Find(colorName) == null)
                {
                    marks.Remove(columnName);
                }
                else
                {
                    marks[columnName] = colorName;
                }

                string encoded = ColumnPalette.Encode(marks);
                // The encoded marks are set on the loaded profile object and saved under the
                // profile name. The in-memory marks then repaint the columns at once, without
                // waiting for the next Apply.
                profile.ColumnColors = encoded;
                AddInSettings.SaveColumnColors(profile.Name, encoded);
                RecolorColumns(marks);
            }
            catch
            {
                // Unwritable settings only cost the remembered colours.
            }
        }

        private bool IsColorMenuOpen()
        {
            return _colorPopup != null && _colorPopup.IsOpen;
        }

        private void HideColorMenu()
        {
            // Closing the popup also raises its Closed handler. The release and stop below repeat
            // that work for the case where the popup was not open.
            if (_colorPopup != null)
            {
                _colorPopup.IsOpen = false;
            }

            ReleaseColorMenuCapture();
            StopWatchingColorFocus();
        }

        private void CaptureColorMenu(FrameworkElement shell)
        {
            // Any earlier capture is released first, so a shell never has two outside-click
            // handlers registered.
            ReleaseColorMenuCapture();
            _colorShell = shell;
            Mouse.AddPreviewMouseDownOutsideCapturedElementHandler(_colorShell, OnColorMenuClickOutside);
            // SubTree capture still routes clicks to elements inside the shell normally. A press
            // outside it raises the outside-captured-element handler instead.
            Mouse.Capture(_colorShell, CaptureMode.SubTree);
        }

        private void ReleaseColorMenuCapture()
        {
            if (_colorShell == null)
            {
                return;
            }

            Mouse.RemovePreviewMouseDownOutsideCapturedElementHandler(_colorShell, OnColorMenuClickOutside);
            // Capture is cleared only if this shell still holds it, so capture taken by another
            // element is left alone.
            if (Mouse.Captured == _colorShell)
            {
                Mouse.Capture(null);
            }
            _colorShell = null;
        }

        private void OnColorMenuClickOutside(object sender, MouseButtonEventArgs e)
        {
            HideColorMenu();
        }

        /// <summary>
        /// Settings lives in this frozen column rather than Excel's command
        /// bar on purpose: it belongs to pane geometry, so it follows the Add-in
        /// wherever the pane is docked.
        /// </summary>
        private UIElement BuildMenuButton()
        {
            // Configured only once. Later calls return the same Border, which each rebuilt rail
            // column takes as its header.
            if (_menuButtonConfigured)
            {
                return _menuButton;
            }

            _menuButtonConfigured = true;
            _menuButton.Width = MenuButtonSize;
            _menuButton.Height = MenuButtonSize;
            _menuButton.HorizontalAlignment = HorizontalAlignment.Center;
            _menuButton.VerticalAlignment = VerticalAlignment.Center;
            _menuButton.SnapsToDevicePixels = true;
            _menuButton.UseLayoutRounding = true;
            _menuButton.Background = Brushes.Transparent;
            _menuButton.CornerRadius = new CornerRadius(3);
            _menuButton.Cursor = Cursors.Hand;
            _menuButton.ToolTip = "Settings";
            // These later alignment settings replace the centre values set above, so the button
            // sits at the top right of its header cell.
            _menuButton.HorizontalAlignment = HorizontalAlignment.Right;
            _menuButton.VerticalAlignment = VerticalAlignment.Top;
            _menuButton.SnapsToDevicePixels = true;
            _menuButton.Child = BuildSettingsIcon();

            _menuButton.MouseEnter += delegate { _menuButton.Background = MenuHoverBrush; };
            // While the menu is open the hover fill stays as an "open" marker. The popup's Closed
            // handler clears it once the pointer has left.
            _menuButton.MouseLeave += delegate
            {
                if (!IsPaneMenuOpen())
                {
                    _menuButton.Background = Brushes.Transparent;
                }
            };
            // Preview handlers act before the header sees the press. A left press toggles the
            // menu, and the matching release and any right press are swallowed.
            _menuButton.PreviewMouseLeftButtonDown += OnMenuButtonPress;
            _menuButton.PreviewMouseLeftButtonUp += OnMenuButtonSwallow;
            _menuButton.PreviewMouseRightButtonDown += OnMenuButtonSwallow;
            return _menuButton;
        }

        private static UIElement BuildSettingsIcon()
        {
            return BuildSettingsIcon(12.0);
        }

        /// <summary>
        /// A drawn gear rather than a glyph, so the same mark reads on every
        /// surface: the frozen column's 12px cell and the menu's 11px row
        /// draw the same control.
        /// </summary>
        private static Path BuildSettingsIcon(double size)
        {
            // The gear is drawn in a 12x12 box centred at (6, 6). The step is 22.5°, so each of
            // the eight teeth spans two steps (45°) and the teeth close the circle. Corners
            // alternate between the outer radius 5.45 and the inner radius 4.05. Stretch.Uniform
            // then scales the drawing to the requested size.
            const double step = Math.PI / 8;
            PathFigure body = new PathFigure { IsClosed = true, IsFilled = true };
            bool first = true;
            for (int tooth = 0; tooth < 8; tooth++)
            {
                // Each tooth is four straight sides going around the wheel:
                // out to its tip, along the tip, back in to the rim, and on
                // to the next tooth.
                double before = tooth * 2 * step - step * 0.34;
                double tipL = tooth * 2 * step + step * 0.34;
                double tipR = tooth * 2 * step + step * 1.05;
                double after = (tooth + 1) * 2 * step - step * 1.05;

                AddCorner(body, 6, 5.45, before, ref first);
                AddCorner(body, 6, 5.45, tipL, ref first);
                AddCorner(body, 6, 4.05, tipR, ref first);
                AddCorner(body, 6, 4.05, after, ref first);
            }

            PathGeometry wheel = new PathGeometry();
            wheel.Figures.Add(body);

            // The centre hole has a radius of 1.85 in the same 12x12 box.
            EllipseGeometry hole = new EllipseGeometry(new Point(6, 6), 1.85, 1.85);

            // One geometry with two figures: the body fills normally and the
            // hole cuts through it.
            GeometryGroup group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Children.Add(wheel);
            group.Children.Add(hole);

            return new Path
            {
                Data = group,
                Stretch = Stretch.Uniform,
                Fill = MenuIconBrush,
                Width = size,
                Height = size,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Converts an angle in radians and a radius around (centre, centre) into a point. The
        /// first point becomes the figure's start, and each later one adds a straight stroked line.
        /// IsClosed on the figure joins the last corner back to the first.
        /// </summary>
        private static void AddCorner(
            PathFigure figure, double centre, double radius, double angle, ref bool first)
        {
            Point point = new Point(
                centre + Math.Cos(angle) * radius,
                centre + Math.Sin(angle) * radius);

            if (first)
            {
                figure.StartPoint = point;
                first = false;
                return;
            }

            figure.Segments.Add(new LineSegment(point, isStroked: true));
        }

        private void OnMenuButtonPress(object sender, MouseButtonEventArgs e)
        {
            // Handled on the preview pass, so the press that opens the menu is not passed on to
            // the column header.
            e.Handled = true;
            ShowPaneMenu();
        }

        /// <summary>Keeps the press from reaching the column header beneath the button.</summary>
        private void OnMenuButtonSwallow(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void ShowPaneMenu()
        {
            // A second press on the button closes the open menu. OnPaneMenuOutsideMouseDown
            // ignores presses on the button, so this toggle is the only close path for that press.
            if (IsPaneMenuOpen())
            {
                HidePaneMenu();
                return;
            }

            HideColorMenu();

            // Refresh, Open in window and Write value to sheet are enabled only when rows are
            // showing. Settings is always enabled.
            bool hasRows = _current != null
                && _current.State == LookupPaneState.Results
                && _current.Rows.Count > 0;

            StackPanel items = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            // Row order: usable connections, the move-panel row, the result commands, a divider,
            // then Settings. The profile and dock helpers add their own dividers.
            AppendProfileRows(items);
            AppendDockRows(items);
            items.Children.Add(CreateMenuRow("Refresh", "F5", hasRows, delegate { Raise(RefreshRequested); }));
            items.Children.Add(CreateMenuRow("Open in window", "Ctrl+Enter", hasRows, delegate { Raise(ExpandRequested); }));
            items.Children.Add(CreateMenuRow("Write value to sheet", "Double-click", hasRows, delegate { Raise(WriteToSheetRequested); }));
            items.Children.Add(new Border { Height = 1, Background = MenuLineBrush, Margin = new Thickness(13, 4, 13, 4) });
            items.Children.Add(CreateMenuRow("Settings…", string.Empty, true, delegate { Raise(SettingsRequested); }));

            Border shell = new Border
            {
                Background = SurfaceBrush,
                BorderBrush = MenuLineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = items,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 14,
                    ShadowDepth = 2,
                    Direction = 270,
                    Opacity = 0.18
                }
            };
            shell.SetValue(TextElement.FontFamilyProperty, new FontFamily("Segoe UI"));
            TextOptions.SetTextFormattingMode(shell, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(shell, TextRenderingMode.ClearType);

            // Created once with fixed placement under the button. Its Closed handler clears the
            // button's hover fill unless the pointer is still on it.
            if (_menuPopup == null)
            {
                _menuPopup = new Popup
                {
                    StaysOpen = true,
                    AllowsTransparency = true,
                    PlacementTarget = _menuButton,
                    Placement = PlacementMode.Bottom,
                    VerticalOffset = -MenuShadowGutter / 2
                };
                _menuPopup.Closed += delegate
                {
                    if (!_menuButton.IsMouseOver)
                    {
                        _menuButton.Background = Brushes.Transparent;
                    }
                };
            }

            // Anchored a little lower than the shadow gutter so the drawn menu
            // sits on the button rather than floating one step below it, and
            // shifted back out by the same gutter so its left edge and text
            // still line up with the rest of the pane.
            _menuPopup.Child = new Border
            {
                Padding = new Thickness(MenuShadowGutter),
                Background = Brushes.Transparent,
                Child = shell
            };
            _menuPopup.IsOpen = true;

            FrameworkElement surface = _menuPopup.Child as FrameworkElement;
            if (surface != null)
            {
                // Shift before the outside-mouse capture. A post-open
                // UpdateLayout can raise mouse events through the captured
                // popup and close it before its first interaction.
                surface.UpdateLayout();
                // The popup is already open when the horizontal offset is set, after the layout
                // pass above.
                _menuPopup.HorizontalOffset = -MenuShadowGutter;
                CapturePaneMenu(surface);
            }
        }

        private bool IsPaneMenuOpen()
        {
            return _menuPopup != null && _menuPopup.IsOpen;
        }

        private void HidePaneMenu()
        {
            // The dock submenu has no capture of its own, so it closes whenever the main menu
            // closes.
            HideDockSubmenu();
            if (_menuPopup != null)
            {
                _menuPopup.IsOpen = false;
            }

            ReleasePaneMenuCapture();
            StopWatchingExcelFocus();
        }

        private void CapturePaneMenu(FrameworkElement shell)
        {
            ReleasePaneMenuCapture();
            // The last step of opening the menu starts the foreground watch, so a menu left open
            // while the user switches applications closes within about 250 ms.
            _menuShell = shell;
            Mouse.AddPreviewMouseDownOutsideCapturedElementHandler(_menuShell, OnPaneMenuOutsideMouseDown);
            Mouse.Capture(_menuShell, CaptureMode.SubTree);
            StartWatchingExcelFocus();
        }

        /// <summary>
        /// Switching to another application raises no event the pane can see,
        /// and the popup stays open by itself rather than relying on WPF's own
        /// dismissal. Instead a short watch dismisses the menu once this
        /// process stops being the foreground window.
        /// </summary>
        private void StartWatchingExcelFocus()
        {
            // The timer is created once and restarted on each open. It stops itself on the first
            // tick that finds the menu already closed.
            if (_focusWatch == null)
            {
                _focusWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _focusWatch.Tick += delegate
                {
                    if (!IsPaneMenuOpen())
                    {
                        StopWatchingExcelFocus();
                        return;
                    }

                    if (!IsOwnProcessInForeground())
                    {
                        HidePaneMenu();
                    }
                };
            }

            _focusWatch.Start();
        }

        private void StopWatchingExcelFocus()
        {
            if (_focusWatch != null)
            {
                _focusWatch.Stop();
            }
        }

        private static bool IsOwnProcessInForeground()
        {
            try
            {
                IntPtr foreground = GetForegroundWindow();

                // With no foreground window, the process is treated as not in front, so the open
                // menu closes.
                if (foreground == IntPtr.Zero)
                {
                    return false;
                }

                uint processId;
                GetWindowThreadProcessId(foreground, out processId);
                // Compares the process that owns the foreground window with this process, the host
                // that loads the add-in, so any window of that host keeps the menu open.
                return processId == (uint)Process.GetCurrentProcess().Id;
            }
            catch
            {
                // Assume unchanged rather than dismissing on an interop failure.
                return true;
            }
        }

        private void ReleasePaneMenuCapture()
        {
            if (_menuShell == null)
            {
                return;
            }

            // Mirrors CaptureColorMenu's release: the handler is removed, and capture is cleared
            // only if this shell still holds it.
            Mouse.RemovePreviewMouseDownOutsideCapturedElementHandler(_menuShell, OnPaneMenuOutsideMouseDown);
            if (Mouse.Captured == _menuShell)
            {
                Mouse.Capture(null);
            }
            _menuShell = null;
        }

        private void OnPaneMenuOutsideMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The button's own press opens or closes the menu. Pressing it
            // while the menu is open is deliberately left to the button's
            // toggle rather than dismissed here and immediately reopened.
            if (_menuButton.IsMouseOver)
            {
                return;
            }

            HidePaneMenu();
        }

        /// <summary>
        /// Moves the whole Add-in to another edge of the workbook window. The
        /// submenu opens to the side of its row.
        /// </summary>
        private void AppendDockRows(StackPanel items)
        {
            // Passing null as the action gives the row hover styling without CreateMenuRow's
            // close-then-invoke handler. Its own handler opens the submenu and leaves the main
            // menu open.
            Border row = CreateMenuRow("Move panel to", string.Empty, true, null);
            AddSubmenuChevron(row);
            row.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs args)
            {
                // Marked handled so the release goes no further than this row.
                args.Handled = true;
                ShowDockSubmenu(row);
            };

            items.Children.Add(row);
            items.Children.Add(new Border { Height = 1, Background = MenuLineBrush, Margin = new Thickness(13, 4, 13, 4) });
        }

        /// <summary>A small mark that says "opens another menu" without a glyph font.</summary>
        private void AddSubmenuChevron(Border row)
        {
            // Relies on CreateMenuRow making a Grid with a second, Auto-width column. Since this
            // row has no shortcut, that column is empty and takes the chevron.
            Grid grid = row.Child as Grid;
            if (grid == null)
            {
                return;
            }

            Path chevron = new Path
            {
                Data = Geometry.Parse("M 0,0 L 3,3 L 0,6"),
                Stroke = MenuMutedBrush,
                StrokeThickness = 1.3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Margin = new Thickness(22, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(chevron, 1);
            grid.Children.Add(chevron);
        }

        private void ShowDockSubmenu(FrameworkElement anchor)
        {
            // With no dock setting the pane counts as docked right. The value is trimmed and then
            // compared without regard to case, so "left " matches Left.
            string current = (AddInSettings.Load().PaneDock ?? "Right").Trim();

            StackPanel panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            // The current edge is left out, so the submenu always lists three rows. Example:
            // docked Left gives Right, Top and Bottom.
            foreach (string edge in new string[] { "Right", "Left", "Top", "Bottom" })
            {
                if (string.Equals(edge, current, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Each row's closure captures its own copy of the edge.
                string target = edge;
                panel.Children.Add(CreateMenuRow(edge, string.Empty, true, delegate
                {
                    HideDockSubmenu();
                    AddInActions.MovePaneDock(target);
                }));
            }

            Border shell = new Border
            {
                Background = SurfaceBrush,
                BorderBrush = MenuLineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = panel,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                MinWidth = 120,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 14,
                    ShadowDepth = 2,
                    Direction = 270,
                    Opacity = 0.18
                }
            };
            shell.SetValue(TextElement.FontFamilyProperty, new FontFamily("Segoe UI"));
            TextOptions.SetTextFormattingMode(shell, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(shell, TextRenderingMode.ClearType);

            // Opens to the right of the "Move panel to" row. The -4 horizontal offset makes it
            // overlap that row slightly, and the vertical offset makes up for half the shadow
            // gutter.
            if (_dockPopup == null)
            {
                _dockPopup = new Popup
                {
                    StaysOpen = true,
                    AllowsTransparency = true,
                    Placement = PlacementMode.Right,
                    HorizontalOffset = -4,
                    VerticalOffset = -MenuShadowGutter / 2
                };
            }

            _dockPopup.PlacementTarget = anchor;
            _dockPopup.Child = new Border
            {
                Padding = new Thickness(MenuShadowGutter),
                Background = Brushes.Transparent,
                Child = shell
            };
            _dockPopup.IsOpen = true;
        }

        private void HideDockSubmenu()
        {
            if (_dockPopup != null)
            {
                _dockPopup.IsOpen = false;
            }
        }

        private void AppendProfileRows(StackPanel items)
        {
            AddInSettings settings = AddInSettings.Load();
            List<LookupProfileEntry> profiles = settings.Profiles;
            // No profiles means no rows and no divider, so the menu starts with "Move panel to".
            if (profiles == null || profiles.Count == 0)
            {
                return;
            }

            LookupProfileEntry active = settings.FindActiveProfile();

            int added = 0;
            foreach (LookupProfileEntry profile in profiles)
            {
                // Profiles that are not usable are left out of the menu entirely.
                if (!profile.IsUsable)
                {
                    continue;
                }

                // The active profile is matched by name without regard to letter case, and it is
                // shown greyed and checked.
                bool isActive = active != null
                    && string.Equals(profile.Name, active.Name, StringComparison.OrdinalIgnoreCase);
                // Copied to a local so each row's delegates capture their own name.
                string name = profile.Name;
                items.Children.Add(CreateProfileMenuRow(
                    name,
                    isActive,
                    delegate { SelectProfile(name); },
                    delegate { AddInActions.OpenSettings(name); }));
                added++;
            }

            // The divider appears only when at least one usable profile produced a row.
            if (added > 0)
            {
                items.Children.Add(new Border
                {
                    Height = 1,
                    Background = LineBrush,
                    Margin = new Thickness(13, 4, 13, 4)
                });
            }
        }

        /// <summary>
        /// One connection per row, with its own gear to edit that connection
        /// rather than an anonymous settings command.
        /// </summary>
        private Border CreateProfileMenuRow(
            string text, bool isActive, Action select, Action edit)
        {
            Border row = new Border
            {
                Padding = new Thickness(13, 5, 5, 5),
                Background = Brushes.Transparent
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Column layout: the name fills the remaining width and is trimmed, the check mark
            // sits in an Auto column, and the per-connection gear sits in a second Auto column.
            TextBlock label = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = isActive ? DisabledInkBrush : MenuInkBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            TextBlock check = new TextBlock
            {
                Text = isActive ? "✓" : string.Empty,
                FontSize = 12,
                Foreground = DisabledInkBrush,
                Margin = new Thickness(18, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);

            Border gear = new Border
            {
                Padding = new Thickness(8, 2, 8, 2),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Margin = new Thickness(6, 0, 0, 0),
                ToolTip = "Edit this lookup",
                Child = BuildSettingsIcon(11)
            };
            Grid.SetColumn(gear, 2);
            grid.Children.Add(gear);

            row.Child = grid;

            // The active row is not clickable and shows no hover, since selecting it again would
            // change nothing. Its gear still works.
            if (!isActive)
            {
                row.MouseEnter += delegate { row.Background = MenuHoverBrush; };
                row.MouseLeave += delegate { row.Background = Brushes.Transparent; };
                row.Cursor = Cursors.Hand;
                row.MouseLeftButtonUp += delegate
                {
                    HidePaneMenu();
                    select();
                };
            }

            gear.MouseEnter += delegate { gear.Background = MenuHoverBrush; };
            gear.MouseLeave += delegate { gear.Background = Brushes.Transparent; };
            gear.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs args)
            {
                // Handled so the release that bubbles from the gear does not also reach the row's
                // select handler.
                args.Handled = true;
                HidePaneMenu();
                edit();
            };

            return row;
        }

        private void SelectProfile(string name)
        {
            // The outgoing profile's offset is saved before the active profile changes. The
            // incoming profile's offset is then loaded and applied, and a refresh is requested so
            // the lookup runs against the new connection.
            SaveTableOffset();
            AddInSettings settings = AddInSettings.Load();
            settings.ActiveProfile = name;
            settings.Save();
            _tableLeftOffset = LoadTableOffset();
            ApplyTableOffset();
            Raise(RefreshRequested);
        }

        /// <summary>
        /// A fly-out row: label to the left, shortcut recessed to its right,
        /// hover highlight.
        /// </summary>
        private Border CreateMenuRow(string text, string shortcut, bool enabled, Action invoke)
        {
            Border row = new Border
            {
                Padding = new Thickness(13, 5, 13, 5),
                Background = Brushes.Transparent,
                Cursor = enabled ? Cursors.Hand : Cursors.Arrow
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock label = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = enabled ? MenuInkBrush : DisabledInkBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            if (!string.IsNullOrEmpty(shortcut))
            {
                TextBlock scut = new TextBlock
                {
                    Text = shortcut,
                    FontSize = 12,
                    Foreground = enabled ? MenuMutedBrush : DisabledInkBrush,
                    Margin = new Thickness(22, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(scut, 1);
                grid.Children.Add(scut);
            }

            row.Child = grid;

            // Disabled rows return here with no hover and no click handler, so their greyed text
            // is all they show.
            if (!enabled)
            {
                return row;
            }

            row.MouseEnter += delegate { row.Background = MenuHoverBrush; };
            row.MouseLeave += delegate { row.Background = Brushes.Transparent; };
            if (invoke != null)
            {
                // The menu is hidden before the action runs, so an action that opens a window or
                // another popup starts with the menu already closed.
                row.MouseLeftButtonUp += delegate
                {
                    HidePaneMenu();
                    invoke();
                };
            }

            return row;
        }

        private static Style CreateCellTextStyle()
        {
            Style style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(6, 0, 6, 0)));
            // Tabular numerals give every digit the same width, so numbers in a column line up.
            style.Setters.Add(new Setter(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular));
            return style;
        }

        private static Style CreateFillerTextStyle()
        {
            Style style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 10.0));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, MutedBrush));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Normal));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            style.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular));
            return style;
        }

        private static Style CreateControlRailHeaderStyle()
        {
            // As the rail column's own HeaderStyle, this takes the place of the grid-wide header
            // style for the rail header, so that header does not get the width-saving and
            // colour-menu event setters.
            return new Style(typeof(DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, FooterBrush),
                    new Setter(Control.ForegroundProperty, MutedBrush),
                    new Setter(Control.PaddingProperty, new Thickness(0)),
                    new Setter(Control.BorderBrushProperty, HeaderRuleBrush),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
                    new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            };
        }

        private static Style CreateControlRailCellStyle()
        {
            Style style = new Style(typeof(DataGridCell))
            {
                Setters =
                {
                    new Setter(Control.PaddingProperty, new Thickness(0)),
                    new Setter(Control.BackgroundProperty, FooterBrush),
                    new Setter(Control.BorderBrushProperty, HeaderRuleBrush),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 0)),
                    new Setter(FrameworkElement.FocusVisualStyleProperty, null)
                }
            };

            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, MenuHoverBrush));
            style.Triggers.Add(hover);

            // Triggers are applied in order, so this later trigger wins over hover. A selected
            // rail cell keeps the footer fill and shows no selection highlight.
            Trigger selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, FooterBrush));
            style.Triggers.Add(selected);
            return style;
        }

        private static Style CreateCellStyle()
        {
            Style style = new Style(typeof(DataGridCell));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 0)));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, ColumnRuleBrush));
            // Stretched content lets the cell's right border form a full-height column rule on
            // every row.
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(Control.ForegroundProperty, InkBrush));

            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, Freeze("#EAF4F8")));
            style.Triggers.Add(hover);

            // Declared after the hover trigger, so a selected cell under the mouse shows the
            // selection fill. Tinted styles are BasedOn this style and inherit both triggers.
            Trigger selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, SelectedBrush));
            selected.Setters.Add(new Setter(Control.ForegroundProperty, InkBrush));
            style.Triggers.Add(selected);

            return style;
        }

        private static Style CreateRowStyle()
        {
            Style style = new Style(typeof(DataGridRow));
            // Rows draw no border of their own, so only the grid's horizontal lines and the cells'
            // right rules separate cells.
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
            return style;
        }

        private static Style CreateHeaderStyle()
        {
            Style style = new Style(typeof(DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, HeaderBrush),
                    new Setter(Control.ForegroundProperty, HeaderInkBrush),
                    new Setter(Control.FontSizeProperty, 12.0),
                    new Setter(Control.FontWeightProperty, FontWeights.SemiBold),
                    new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)),
                    new Setter(Control.BorderBrushProperty, HeaderRuleBrush),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
                    new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            };
            // The header template binds the header content itself to a single-line TextBlock that
            // trims with an ellipsis. HeaderTemplateSelector decides which headers use it.
            FrameworkElementFactory header = new FrameworkElementFactory(typeof(TextBlock));
            header.SetBinding(TextBlock.TextProperty, new Binding());
            header.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            header.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            header.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            style.Setters.Add(new Setter(ContentControl.ContentTemplateSelectorProperty, new HeaderTemplateSelector(new DataTemplate { VisualTree = header })));
            return style;
        }

        private static Brush Freeze(string hex)
        {
            // ColorConverter throws if the hex string does not parse. Freezing makes the brush
            // read-only, so one instance can be shared by every element and style that uses it.
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
