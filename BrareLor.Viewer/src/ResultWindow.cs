/*
 * Looks up one value, taken from an Excel selection, in a database and shows the matching rows in
 * a standalone WPF window that later values reuse. The constructor builds the layout, restores the
 * window's placement and the active lookup's saved height, and shows a spinner. The first lookup
 * starts once the window has loaded. LookUp, F5 and the menu start later ones. Each run checks the
 * licence, reloads the settings file, builds a connection and a request from the active lookup
 * profile or from the older single-lookup settings, and then either fills the grid or closes the
 * window when nothing matched. Column widths, column colours and window size are kept per lookup
 * profile in the settings object. A double-click sends a cell's text back to Excel over a per-user
 * named pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using BrareLor.Core;
using BrareLor.ExcelAddIn;
using Path = System.Windows.Shapes.Path;

namespace BrareLor.Viewer
{
    /// <summary>
    /// The floating result pane. It is an ordinary window, not an Excel task pane, so it can be
    /// dropped onto a second monitor and stay open while the workbook keeps changing.
    ///
    /// Every request fills this one window: a second request for another value reuses the open
    /// instance through <see cref="LookUp"/> instead of opening a new one.
    /// </summary>
    public sealed class ResultWindow : Window
    {
        /// <summary>
        /// RowHeight and HeaderHeight feed both the grid and FitToContent's height sum, so changing
        /// either keeps the real rows and the fitted window height in step.
        /// </summary>
        private const double RowHeight = 20;
        private const double HeaderHeight = 25;
        private const double FrameBorder = 1;
        private const double MinWindowWidth = 460;
        private const double MinWindowHeight = 150;
        /// <summary>
        /// Caps the rows counted when fitting the height. A 30-row result is sized as if it had 18
        /// rows, and the grid scrolls through the other 12.
        /// </summary>
        private const int MaxRowsBeforeScroll = 18;

        /// <summary>
        /// The 32-bit user32 has no SetWindowLongPtrW export, so both entry points are declared and
        /// the SetWindowLongPtr wrapper below picks one by pointer size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr window, int index, IntPtr value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr window, int index, int value);

        /// <summary>
        /// While the pane is visible, each tick runs EnforceLicense. _licenseMessage holds the last
        /// refusal reason shown, so a repeated refusal does not redraw the same message on every
        /// tick unless rows are on screen.
        /// </summary>
        private readonly DispatcherTimer _licenseTimer = new DispatcherTimer();
        private string _licenseMessage = string.Empty;

        // The window-long index of the owner window.
        private const int GwlpHwndParent = -8;

        /// <summary>
        /// The grid and the message panel share one data region. The panel is stacked over the
        /// grid, and only its Visibility decides whether rows or a message are seen.
        /// </summary>
        private readonly DataGrid _grid = new DataGrid();
        private readonly Border _tableFrame = new Border();
        private readonly TextBlock _footerLeft = new TextBlock();
        private readonly TextBlock _footerRight = new TextBlock();
        private readonly Border _messagePanel = new Border();
        private readonly StackPanel _spinner = new StackPanel();
        private readonly TextBlock _messageTitle = new TextBlock();
        private readonly TextBlock _messageBody = new TextBlock();

        /// <summary>
        /// Every column's CellStyle is either _baseCellStyle or a tinted style based on it. Tinted
        /// styles are cached by colour name, ignoring case, so each colour is built once per
        /// window.
        /// </summary>
        private readonly Style _cellTextStyle = CreateCellTextStyle();
        private readonly Style _baseCellStyle = CreateCellStyle();
        private readonly Dictionary<string, Style> _tintedCellStyles = new Dictionary<string, Style>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// ReloadSettings replaces this object before every lookup. Profile entries must be fetched
        /// again through FindActiveProfile after that, because only the current object is the one
        /// that gets saved.
        /// </summary>
        private BrareLorSettings _settings;
        private string _value;
        /// <summary>
        /// Cancellation source of the newest lookup. It is cancelled when a newer lookup starts,
        /// when the window closes, and when the licence is refused.
        /// </summary>
        private CancellationTokenSource _inFlight;
        /// <summary>
        /// The last result shown. It is reset to Empty on a licence refusal, and it decides whether
        /// "Write value to sheet" is enabled and whether FitToContent has anything to fit.
        /// </summary>
        private LookupResult _result = LookupResult.Empty;
        private Popup _menuPopup;
        /// <summary>
        /// Set when RestorePlacement applied a saved height. With it set, even the first fit leaves
        /// the height alone.
        /// </summary>
        private bool _hasRestoredSize;
        private bool _hasRestoredWidth;        // the restored width is kept on the first fit
        /// <summary>
        /// When set, fitting only pulls Top back into the work area instead of centring the window.
        /// </summary>
        private bool _hasRestoredPosition;
        private double? _storedHeight;         // the height the active lookup was last left at
        /// <summary>
        /// Becomes true after the first fit for the current lookup, so later fits keep whatever
        /// height the user has. ApplyProfileSize clears it again on a lookup switch.
        /// </summary>
        private bool _hasFitted;
        /// <summary>
        /// Lets a restored width survive only the first fit. This flag is never cleared, so from
        /// the second fit on the width always follows the data, even across lookup switches.
        /// </summary>
        private bool _hasFittedWidth;
        private const string FooterDot = "   ·   ";         // the thin separator used in every footer
        /// <summary>
        /// Raised when an empty result queues a Close. LookUp lowers it, so a new value that
        /// arrives before the queued Close runs keeps the window open.
        /// </summary>
        private bool _closingOnEmpty;

        // Swatch 14 + 2 x 3 margin = 20 per swatch cell.
        private const double ColorSwatchSize = 14;
        private const double ColorSwatchCell = 20;

        /// <summary>
        /// Created once on the first right-click and reused; only its target and content change.
        /// </summary>
        private Popup _colorPopup;
        private readonly long _ownerWindow;  // the Excel window, 0 when none is known

        /// <summary>
        /// Order matters: RestorePlacement sets the global saved size first, then ApplyProfileSize
        /// lets the active lookup's own saved height override it, and ShowWaiting makes the spinner
        /// the first thing on screen.
        /// </summary>
        public ResultWindow(ViewerLaunchOptions options)
        {
            _ownerWindow = options.OwnerWindow;
            _settings = BrareLorSettings.Load();
            // The value is trimmed. An empty value is accepted here and leads to the "Nothing to
            // look up" message instead of a query.
            _value = (options.Value ?? string.Empty).Trim();

            BuildLayout();
            RestorePlacement();
            ApplyProfileSize();
            ShowWaiting();

            // The first lookup waits for Loaded, so the window is already shown with its spinner,
            // and already owned by Excel through OnSourceInitialized, before any query runs.
            Loaded += async delegate { await RunLookupAsync().ConfigureAwait(true); };

            // The licence is checked again every 15 seconds while the pane is visible.
            _licenseTimer.Interval = TimeSpan.FromSeconds(15);
            _licenseTimer.Tick += delegate
                                  {
                                      if (IsVisible) EnforceLicense();
                                  };

            // The timer starts only once the window has loaded and stops on Closed, so no licence
            // tick runs against a closed window.
            Loaded += delegate { _licenseTimer.Start(); };
            Closed += delegate
                      {
                          _licenseTimer.Stop();
                          // Cancelling lets a lookup that is still awaiting the database finish
                          // quietly: RunLookupAsync sees the cancelled token and leaves the closed
                          // window untouched.
                          if (_inFlight != null) _inFlight.Cancel();
                      };

            // Closing runs before Closed. SavePlacement catches its own errors, so a failed save
            // never stops the window from closing.
            Closing += delegate { SavePlacement(); };
        }

        /// <summary>
        /// The window only has a Win32 handle from this point on, so the owner can be set no
        /// earlier.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Making Excel the owner keeps the pane above the workbook window that would
            // otherwise cover it.
            if (_ownerWindow == 0) return;

            try
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                // On a top-level window, index -8 sets the owner rather than a child parent.
                // Excel's handle arrives as a long and is wrapped in an IntPtr.
                if (handle != IntPtr.Zero) SetWindowLongPtr(handle, GwlpHwndParent, new IntPtr(_ownerWindow));
            }
            catch (Exception)
            {
                // Without an owner the pane still works; it may sit below Excel's own window.
            }
        }

        /// <summary>
        /// Pointer size 8 means a 64-bit process and uses SetWindowLongPtrW. Otherwise the 32-bit
        /// SetWindowLongW is called, with the value narrowed by ToInt32, which holds a handle in a
        /// 32-bit process.
        /// </summary>
        private static IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value)
        {
            return IntPtr.Size == 8 ? SetWindowLongPtr64(window, index, value) : new IntPtr(SetWindowLong32(window, index, value.ToInt32()));
        }

        /// <summary>Looks a new value up in the already-open pane instead of opening another one.</summary>
        public void LookUp(string value)
        {
            // Trimming first means a cell holding only spaces counts as empty.
            string next = (value ?? string.Empty).Trim();
            // An empty value is ignored, so the current result stays on screen instead of being
            // replaced by the "Nothing to look up" message.
            if (next.Length == 0) return;

            // Clearing this calls off a Close that CloseAfterEmptyResult queued for the previous
            // value but that has not run yet.
            _closingOnEmpty = false;
            _value = next;
            Title = _value + " - BrareLor";

            // A minimised pane is restored and activated. A normal one is only raised, and a pane
            // that is already Topmost is left as it is.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
                Activate();
            }
            else if (!Topmost)
            {
                // A short blink to the front so the window follows the selection without staying above it.
                Topmost = true;
                // Setting Topmost to true and straight back to false brings the window to the
                // front of the z-order without leaving it pinned there.
                Topmost = false;
            }

            // Every lookup checks the licence again before the database, including repeats for the
            // same cell.
            RunLookupAsync();
        }

        // ------------------------------------------------------------------ layout

        private void BuildLayout()
        {
            // Later lookups set the title in LookUp; this covers the first one.
            Title = string.IsNullOrEmpty(_value) ? "BrareLor" : _value + " - BrareLor";
            Background = PanelBrush;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Icon = AppIcon.Load();
            // Keep-on-top applies only when no Excel owner is known. With an owner,
            // OnSourceInitialized makes the owner relationship keep the pane above Excel instead.
            Topmost = _settings.ViewerKeepOnTop && _ownerWindow == 0;
            // Manual, because RestorePlacement and CenterOnScreen set Left and Top themselves.
            WindowStartupLocation = WindowStartupLocation.Manual;
            MinWidth = MinWindowWidth;
            MinHeight = MinWindowHeight;
            ShowInTaskbar = true;

            Grid root = new Grid { Background = PanelBrush };
            root.Children.Add(BuildBody());
            Content = root;

            // Attached to the window itself, so Escape and F5 reach OnKeyDown from any inner
            // control that leaves those keys unhandled.
            KeyDown += OnKeyDown;
        }

        // The result table in one view: a header row, a border line, and a full grid underneath.
        // The message state overlays the same surface, so there is no separate panel.
        private UIElement BuildBody()
        {
            Grid frame = new Grid { Background = PanelBrush };
            ConfigureGrid();

            _tableFrame.BorderBrush = HeaderRuleBrush;
            // Only a top rule is drawn. The sides and bottom are left to the window edge.
            _tableFrame.BorderThickness = new Thickness(0, 1, 0, 0);
            _tableFrame.Background = SurfaceBrush;
            _tableFrame.SnapsToDevicePixels = true;
            _tableFrame.UseLayoutRounding = true;

            Grid tableBody = new Grid();
            // Row 0 takes all remaining height for the data, and row 1 sizes to the footer, so the
            // footer stays at the bottom however tall the window is.
            tableBody.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            tableBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid dataRegion = new Grid();
            dataRegion.Children.Add(_grid);
            Grid.SetRow(dataRegion, 0);
            tableBody.Children.Add(dataRegion);

            UIElement tableFooter = BuildTableFooter();
            Grid.SetRow(tableFooter, 1);
            tableBody.Children.Add(tableFooter);

            _tableFrame.Child = tableBody;

            _messagePanel.Background = SurfaceBrush;
            _messagePanel.Padding = new Thickness(24, 0, 24, 0);
            _messagePanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            _messagePanel.VerticalAlignment = VerticalAlignment.Stretch;
            // Offset by HeaderHeight, so a message covers the row area but leaves the grid's
            // column header strip visible above it.
            _messagePanel.Margin = new Thickness(0, HeaderHeight, 0, 0);
            // Both start collapsed. The constructor calls ShowWaiting right after layout to reveal
            // the spinner.
            _spinner.Visibility = Visibility.Collapsed;
            _messagePanel.Visibility = Visibility.Collapsed;

            StackPanel messageBox = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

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
            // Long error texts wrap into a narrow centred block instead of stretching across a
            // wide window.
            _messageBody.MaxWidth = 320;
            _messageBody.Margin = new Thickness(0, 5, 0, 0);

            BuildSpinner();
            messageBox.Children.Add(_spinner);

            messageBox.Children.Add(_messageTitle);
            messageBox.Children.Add(_messageBody);
            _messagePanel.Child = messageBox;
            // Added after _grid in the same cell, so it draws over the grid when visible.
            dataRegion.Children.Add(_messagePanel);

            frame.Children.Add(_tableFrame);
            return frame;
        }

        private UIElement BuildTableFooter()
        {
            Border footer = new Border
                            {
                                Background = FooterBrush,
                                BorderBrush = GridLineBrush,
                                BorderThickness = new Thickness(0, 1, 0, 0),
                                Padding = new Thickness(8, 2, 8, 2),
                                SnapsToDevicePixels = true
                            };

            Grid footerGrid = new Grid();
            // Column order is cog, left text, right text, badge. Only the left text's column is
            // star-sized, so a long footer line trims with an ellipsis while the cog and the badge
            // keep their size.
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _footerLeft.FontSize = 10;
            _footerLeft.Foreground = MutedBrush;
            _footerLeft.TextTrimming = TextTrimming.CharacterEllipsis;
            _footerLeft.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_footerLeft, 1);

            _footerRight.FontSize = 10;
            _footerRight.Foreground = MutedBrush;
            _footerRight.Margin = new Thickness(12, 0, 0, 0);
            _footerRight.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_footerRight, 2);

            UIElement settingsButton = BuildSettingsButton();
            Grid.SetColumn(settingsButton, 0);

            UIElement badge = BuildReadOnlyBadge();
            Grid.SetColumn(badge, 3);

            footerGrid.Children.Add(settingsButton);
            footerGrid.Children.Add(_footerLeft);
            footerGrid.Children.Add(_footerRight);
            footerGrid.Children.Add(badge);

            footer.Child = footerGrid;
            return footer;
        }

        // Shown in the footer: lookups only read, they never change the database.
        private UIElement BuildReadOnlyBadge()
        {
            StackPanel badge = new StackPanel
                               {
                                   Orientation = Orientation.Horizontal,
                                   VerticalAlignment = VerticalAlignment.Center,
                                   Margin = new Thickness(14, 0, 0, 0),
                                   ToolTip = "BrareLor only ever reads. No lookup can change the database."
                               };

            badge.Children.Add(BuildPadlock());
            badge.Children.Add(new TextBlock
                               {
                                   Text = "Read-only",
                                   FontSize = 10,
                                   Foreground = MutedBrush,
                                   Margin = new Thickness(4, 0, 0, 0),
                                   VerticalAlignment = VerticalAlignment.Center
                               });
            return badge;
        }

        private static UIElement BuildPadlock()
        {
            // The shackle is drawn at the top and the body at the bottom; the outline ends where
            // it enters the body.
            Grid padlock = new Grid { Width = 8, Height = 10, VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true };

            // The arc goes from (1.5, 2.5) to (6.5, 2.5) with radius 2.5, a half circle. Its legs
            // come down to y 4, where the 6-high body, aligned to the bottom of the 10-high grid,
            // begins.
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

        // A small cog that opens the menu.
        private UIElement BuildSettingsButton()
        {
            Border button = new Border
                            {
                                Width = 18,
                                Height = 18,
                                Margin = new Thickness(0, 0, 8, 0),
                                Background = Brushes.Transparent,
                                CornerRadius = new CornerRadius(3),
                                Cursor = Cursors.Hand,
                                VerticalAlignment = VerticalAlignment.Center,
                                ToolTip = "Settings",
                                SnapsToDevicePixels = true,
                                UseLayoutRounding = true,
                                Child = BuildCogGlyph(12)
                            };

            // Hover uses the same brush as a hovered cell, so the cog reads as part of the table.
            button.MouseEnter += delegate { button.Background = CellHoverBrush; };
            button.MouseLeave += delegate { button.Background = Brushes.Transparent; };
            // Opens the menu, or closes it if it is already open; see ShowMenu.
            button.MouseLeftButtonUp += delegate { ShowMenu(button); };
            return button;
        }

        private void ShowMenu(UIElement anchor)
        {
            // A click while the menu is open closes it instead of building a new one.
            if (_menuPopup != null && _menuPopup.IsOpen)
            {
                _menuPopup.IsOpen = false;
                return;
            }

            // The menu is rebuilt every time it opens, so the lookup names, the active tick and
            // the enabled state of each row match the settings and the result at that moment.
            StackPanel items = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };

            AppendLookupRows(items);

            // "Write value" is enabled only while the last result has rows. _result is reset to
            // Empty on a licence refusal, so it greys out then too.
            bool hasResult = _result.Rows.Count > 0;
            // Refresh starts a lookup without awaiting it. RunLookupAsync reports its own failures
            // in the pane.
            items.Children.Add(CreateMenuRow("Refresh", "F5", true, delegate { RunLookupAsync(); }));
            items.Children.Add(CreateMenuRow("Write value to sheet", "Double-click", hasResult, WriteSelectedValueToSheet));
            items.Children.Add(new Border { Height = 1, Background = MenuLineBrush, Margin = new Thickness(13, 4, 13, 4) });
            items.Children.Add(CreateMenuRow("Settings…", string.Empty, true, OpenSettings));

            Border menu = new Border
                          {
                              Background = SurfaceBrush,
                              BorderBrush = MenuLineBrush,
                              BorderThickness = new Thickness(1),
                              CornerRadius = new CornerRadius(6),
                              Child = items,
                              SnapsToDevicePixels = true,
                              UseLayoutRounding = true,
                              MinWidth = 190,
                              Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.18 }
                          };

            // One popup object serves every opening; only its target and its child change.
            if (_menuPopup == null)
            {
                // StaysOpen false closes the menu on a click anywhere else. Top placement with a
                // small negative offset opens it just above the cog.
                _menuPopup = new Popup { AllowsTransparency = true, StaysOpen = false, Placement = PlacementMode.Top, VerticalOffset = -2 };
            }

            _menuPopup.PlacementTarget = anchor;
            // The transparent padded border around the menu leaves room inside the popup for the
            // drop shadow to render.
            _menuPopup.Child = new Border { Padding = new Thickness(12), Background = Brushes.Transparent, Child = menu };
            _menuPopup.IsOpen = true;
        }

        /// <summary>
        /// Lists each usable lookup. The active one shows a tick and is disabled, so choosing it
        /// again does nothing, and unusable lookups are left out. The separator is added only when
        /// at least one row was added.
        /// </summary>
        private void AppendLookupRows(StackPanel items)
        {
            List<LookupProfileEntry> profiles = _settings.Profiles;
            if (profiles == null || profiles.Count == 0) return;

            LookupProfileEntry active = FindActiveProfile();
            int added = 0;
            foreach (LookupProfileEntry entry in profiles)
            {
                if (!entry.IsUsable) continue;
                // Matched by name, ignoring case, the same comparison FindActiveProfile uses.
                bool isActive = active != null && string.Equals(entry.Name, active.Name, StringComparison.OrdinalIgnoreCase);
                string name = entry.Name;
                // Each row's delegate captures its own name, so clicking a row switches to exactly
                // that lookup.
                items.Children.Add(CreateMenuRow(name, isActive ? "✓" : string.Empty, !isActive, delegate { SwitchToLookup(name); }));
                added++;
            }

            if (added > 0) items.Children.Add(new Border { Height = 1, Background = MenuLineBrush, Margin = new Thickness(13, 4, 13, 4) });
        }

        // Switching saves the layout of the lookup being left, then runs the new one.
        private void SwitchToLookup(string name)
        {
            // Widths and size are saved before ActiveProfile changes, because both are written to
            // whatever FindActiveProfile returns and would otherwise land on the new lookup.
            try
            {
                SaveColumnWidths();
                SaveWindowSize();
                _settings.ActiveProfile = name;
                _settings.Save();
            }
            catch (Exception e)
            {
                // If any step throws, the message replaces the rows and no new lookup runs.
                ShowMessage("Could not switch lookup", e.Message, true);
                return;
            }

            // With no columns left, the SaveColumnWidths call at the start of the next
            // BuildColumns returns at once, so the old lookup's widths are never written into the
            // new one. ReloadSettings' own width save returns early for the same reason.
            _grid.Columns.Clear();
            // Resets the fit state and applies the new lookup's stored height before its first
            // result arrives.
            ApplyProfileSize();
            RunLookupAsync();
        }

        // Reads the settings file again. WindowSize and ColumnWidths belong to each lookup, so
        // they are carried over from the copy in use where that copy has them.
        private void ReloadSettings()
        {
            // The current widths and size are written into the copy in use first, then moved into
            // the freshly read copy, because the file may not yet hold them.
            try
            {
                SaveColumnWidths();
                SaveWindowSize();
                BrareLorSettings before = _settings;
                BrareLorSettings fresh = BrareLorSettings.Load();
                CarrySizingForward(before, fresh);
                _settings = fresh;
            }
            catch (Exception)
            {
                // Keep the copy already in use rather than lose it to a read hiccup.
            }
        }

        /// <summary>
        /// Profiles are matched by name through PaneDisplayState.SameLookup. A window size or
        /// column-width string is copied only when ShouldCarryForward accepts it, and the first
        /// match ends the inner loop. A profile found in only one of the two lists keeps what the
        /// file has.
        /// </summary>
        private static void CarrySizingForward(BrareLorSettings from, BrareLorSettings to)
        {
            if (from.Profiles == null || to.Profiles == null) return;

            foreach (LookupProfileEntry old in from.Profiles)
            {
                foreach (LookupProfileEntry current in to.Profiles)
                {
                    if (!PaneDisplayState.SameLookup(old.Name, current.Name)) continue;
                    if (PaneDisplayState.ShouldCarryForward(old.WindowSize)) current.WindowSize = old.WindowSize;
                    if (PaneDisplayState.ShouldCarryForward(old.ColumnWidths)) current.ColumnWidths = old.ColumnWidths;
                    break;
                }
            }
        }

        private void SaveWindowSize()
        {
            // With no profile there is no per-lookup place to store the size.
            LookupProfileEntry profile = FindActiveProfile();
            if (profile == null) return;

            // A maximised window saves its restore bounds rather than its maximised size.
            Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            // Written as width "x" height, in invariant culture with at most one decimal. For
            // example, 612.34 by 300 becomes "612.3x300". ApplyProfileSize parses it back with the
            // same culture.
            profile.WindowSize = bounds.Width.ToString("0.#", CultureInfo.InvariantCulture) + "x" + bounds.Height.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // Each lookup opens at the height it was last left at.
        private void ApplyProfileSize()
        {
            // Cleared, so the new lookup's first result sizes the window again.
            _storedHeight = null;
            _hasFitted = false;

            string size = FindActiveProfile()?.WindowSize;
            if (string.IsNullOrWhiteSpace(size)) return;

            // Only the height is used. "612.3x300" gives parts[1] = "300", and a string with no
            // 'x' is read whole as a height.
            string[] parts = size.Split('x');
            double height;
            if (double.TryParse(parts.Length == 2 ? parts[1] : parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out height) && height > 0)
            {
                _storedHeight = height;
                // Clamped between MinWindowHeight and 80 below the work area height. A stored 2000
                // on a 1040-high work area becomes 960.
                Height = Math.Max(MinWindowHeight, Math.Min(height, SystemParameters.WorkArea.Height - 80));
            }
        }

        /// <summary>
        /// Disabled rows get grey text, an arrow cursor and no handlers, so clicking them does
        /// nothing.
        /// </summary>
        private Border CreateMenuRow(string text, string shortcut, bool enabled, Action invoke)
        {
            Border row = new Border { Padding = new Thickness(13, 5, 13, 5), Background = Brushes.Transparent, Cursor = enabled ? Cursors.Hand : Cursors.Arrow };

            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock label = new TextBlock { Text = text, FontSize = 12, Foreground = enabled ? MenuInkBrush : DisabledInkBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 0);
            content.Children.Add(label);

            if (!string.IsNullOrEmpty(shortcut))
            {
                TextBlock keys = new TextBlock { Text = shortcut, FontSize = 12, Foreground = enabled ? MenuMutedBrush : DisabledInkBrush, Margin = new Thickness(22, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(keys, 1);
                content.Children.Add(keys);
            }

            row.Child = content;

            if (!enabled) return row;

            row.MouseEnter += delegate { row.Background = MenuHoverBrush; };
            row.MouseLeave += delegate { row.Background = Brushes.Transparent; };
            row.MouseLeftButtonUp += delegate
                                     {
                                         // The cog menu closes before the action runs. Rows built
                                         // for the colour menu pass through here too; that popup
                                         // is closed by SetColumnColor.
                                         if (_menuPopup != null) _menuPopup.IsOpen = false;
                                         invoke();
                                     };
            return row;
        }

        // Double-clicking a cell, or this menu item, sends its text back for Excel to put into
        // the sheet. The menu uses the first selected cell that has text.
        private void WriteSelectedValueToSheet()
        {
            // Cells are tried in SelectedCells order, and the first one with non-empty text is
            // sent. Cells with no generated content read as empty and are skipped.
            foreach (DataGridCellInfo info in _grid.SelectedCells)
            {
                if (!info.IsValid) continue;
                // Goes from the column's generated element to its parent DataGridCell, the shape
                // ReadCellText expects.
                string text = ReadCellText(info.Column?.GetCellContent(info.Item)?.Parent as DataGridCell);
                if (!string.IsNullOrEmpty(text))
                {
                    WriteToSheet(text);
                    return;
                }
            }
        }

        /// <summary>
        /// Opens the settings in a new process of this program, so the settings form always
        /// starts from the file.
        /// </summary>
        private void OpenSettings()
        {
            try
            {
                // The settings form runs in the viewer's executable, started with a switch, and not in
                // this process. Inside Excel this window runs in Excel's process, so the viewer is
                // found by the assembly that holds this window.
                string self = typeof(ResultWindow).Assembly.Location;
                // Without a file location there is nothing to start, so nothing opens.
                if (string.IsNullOrEmpty(self)) return;

                // Settings opens on the page of the lookup being used.
                string active = FindActiveProfile()?.Name;
                // Quotes in the lookup name are escaped so the name stays one argument. A lookup
                // named Sales "EU" gives: --settings --profile "Sales \"EU\"".
                string arguments = string.IsNullOrWhiteSpace(active) ? "--settings" : "--settings --profile \"" + active.Replace("\"", "\\\"") + "\"";
                Process.Start(new ProcessStartInfo(self, arguments) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failed start is reported in a warning dialog owned by this pane, not in the
                // pane itself.
                BrareLorDialog.ShowWarning(this, "BrareLor", "Settings could not open", ex.Message);
            }
        }

        /// <summary>
        /// Builds a cog centred at (6, 6) in a 12-unit box. Eight teeth of four corners each form
        /// one closed polygon, and an even-odd circle of radius 1.85 punches the hole.
        /// Stretch.Uniform then scales the shape to the requested size.
        /// </summary>
        internal static Path BuildCogGlyph(double size)
        {
            // A sixteenth of a turn. Each tooth and the gap after it span two of these, 45 degrees
            // in all.
            const double toothAngle = Math.PI * 2 / 16;
            PathFigure gear = new PathFigure { IsClosed = true, IsFilled = true };
            bool first = true;

            for (int i = 0; i < 8; i++)
            {
                // The two 5.45-radius corners sit 0.34 toothAngle either side of the tooth's
                // centre angle, i × 45 degrees. The two 4.05-radius corners lie 1.05 and 0.95
                // toothAngle past it.
                double baseStart = i * 2 * toothAngle - toothAngle * 0.34;
                double tipStart = i * 2 * toothAngle + toothAngle * 0.34;
                double tipEnd = i * 2 * toothAngle + toothAngle * 1.05;
                double baseEnd = (i + 1) * 2 * toothAngle - toothAngle * 1.05;

                AddCogCorner(gear, 6.0, 5.45, baseStart, ref first);
                AddCogCorner(gear, 6.0, 5.45, tipStart, ref first);
                AddCogCorner(gear, 6.0, 4.05, tipEnd, ref first);
                AddCogCorner(gear, 6.0, 4.05, baseEnd, ref first);
            }

            PathGeometry body = new PathGeometry();
            body.Figures.Add(gear);

            GeometryGroup cog = new GeometryGroup { FillRule = FillRule.EvenOdd };
            cog.Children.Add(body);
            cog.Children.Add(new EllipseGeometry(new Point(6.0, 6.0), 1.85, 1.85));

            return new Path
                   {
                       Data = cog,
                       Stretch = Stretch.Uniform,
                       Fill = MutedBrush,
                       Width = size,
                       Height = size,
                       HorizontalAlignment = HorizontalAlignment.Center,
                       VerticalAlignment = VerticalAlignment.Center
                   };
        }

        /// <summary>
        /// Turns an angle and radius around (centre, centre) into a point. The first call sets the
        /// figure's start point and every later one adds a line. The flag is passed by ref so one
        /// flag spans all 32 calls from BuildCogGlyph.
        /// </summary>
        private static void AddCogCorner(PathFigure figure, double centre, double radius, double angle, ref bool first)
        {
            Point point = new Point(centre + radius * Math.Cos(angle), centre + radius * Math.Sin(angle));
            if (first)
            {
                figure.StartPoint = point;
                first = false;
            }
            else
            {
                figure.Segments.Add(new LineSegment(point, true));
            }
        }

        /// <summary>A read-only result grid, Excel-style: header row, full cell borders, no floating panel.</summary>
        private void ConfigureGrid()
        {
            _grid.AutoGenerateColumns = false;
            _grid.CanUserAddRows = false;
            _grid.CanUserDeleteRows = false;
            _grid.CanUserResizeRows = false;
            _grid.IsReadOnly = true;
            // Cells or ranges of cells can be selected. Row headers are hidden (HeadersVisibility
            // Column, RowHeaderWidth 0), so there is no row header to click.
            _grid.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            _grid.HeadersVisibility = DataGridHeadersVisibility.Column;
            // Only horizontal lines come from the grid. The vertical rules are each cell's right
            // border from the cell style.
            _grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            _grid.HorizontalGridLinesBrush = GridLineBrush;
            _grid.Background = SurfaceBrush;
            _grid.RowBackground = SurfaceBrush;
            // The same brush for normal and alternating rows, so rows are not striped.
            _grid.AlternatingRowBackground = SurfaceBrush;
            _grid.BorderThickness = new Thickness(0);
            // These must match the RowHeight and HeaderHeight that FitToContent adds up.
            _grid.RowHeight = RowHeight;
            _grid.ColumnHeaderHeight = HeaderHeight;
            _grid.FontSize = 12;
            _grid.SnapsToDevicePixels = true;
            _grid.UseLayoutRounding = true;
            _grid.RowHeaderWidth = 0;
            _grid.ColumnHeaderStyle = CreateHeaderStyle();
            _grid.CellStyle = _baseCellStyle;
            _grid.RowStyle = CreateRowStyle();

            // The add-in's narrow scroll bar style, for every ScrollBar inside the grid.
            _grid.Resources[typeof(ScrollBar)] = ExcelScrollBar.Style;
            _grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _grid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // A double-click on a cell sends its text to the sheet; see OnGridDoubleClick.
            _grid.MouseDoubleClick += OnGridDoubleClick;

            // The handlers go on this grid's own header style, so they reach only its headers and
            // go with the window.
            _grid.ColumnHeaderStyle.Setters.Add(new EventSetter(SizeChangedEvent, new SizeChangedEventHandler(OnColumnHeaderSizeChanged)));
            // HandledEventsToo is true, so the right-click reaches the colour menu even when the
            // header has already handled it.
            _grid.ColumnHeaderStyle.Setters.Add(new EventSetter(PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(OnColumnHeaderRightClick)) { HandledEventsToo = true });
        }

        private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The click source is walked up to its cell. A double-click on a header, scroll bar or
            // empty area finds no cell and sends nothing.
            string text = ReadCellText(FindCell(e.OriginalSource as DependencyObject));
            if (!string.IsNullOrEmpty(text)) WriteToSheet(text);
        }

        /// <summary>
        /// Hands a value back to Excel through the per-user pipe the add-in listens on. The
        /// licence is checked before anything is sent.
        /// </summary>
        private void WriteToSheet(string value)
        {
            // A refusal also clears the grid through ApplyLicenseDecision, so nothing is sent.
            if (!EnforceLicense()) return;

            try
            {
                // The pipe name ends in the current user's SID, so each Windows user reaches only
                // their own listener. It falls back to "default" when the identity has no user
                // SID.
                string sid = WindowsIdentity.GetCurrent().User?.Value ?? "default";
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "BrareLorPro.WriteToSheet." + sid, PipeDirection.Out))
                {
                    // Waits at most 1000 ms for a listener. A timeout throws and is swallowed
                    // below, so no listener costs at most one second on the UI thread.
                    pipe.Connect(1000);
                    using (StreamWriter writer = new StreamWriter(pipe) { AutoFlush = true })
                    {
                        // AutoFlush sends the line as soon as it is written, before the writer and
                        // the pipe are disposed.
                        writer.WriteLine(value);
                    }
                }
            }
            catch (Exception)
            {
                // Nothing to hand back to — no client connected, or the sheet is busy.
            }
        }

        /// <summary>
        /// Reads only cells whose content is a TextBlock, as DataGridTextColumn generates for
        /// display. A null cell or any other content gives "".
        /// </summary>
        private static string ReadCellText(DataGridCell cell)
        {
            return (cell?.Content as TextBlock)?.Text ?? string.Empty;
        }

        /// <summary>
        /// Walks visual parents until a DataGridCell or the tree's root, and returns null when no
        /// cell is met.
        /// </summary>
        private static DataGridCell FindCell(DependencyObject source)
        {
            while (source != null && !(source is DataGridCell)) source = VisualTreeHelper.GetParent(source);
            return source as DataGridCell;
        }

        private void OnColumnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width changes matter. Height changes are ignored.
            if (!e.WidthChanged) return;
            DataGridColumnHeader header = sender as DataGridColumnHeader;
            // Headers outside this grid's visual tree are ignored.
            if (header == null || !IsWithin(header, _grid)) return;

            // This fires for layout-driven width changes too. SaveColumnWidths skips columns still
            // at Auto, so only widths that are dragged or loaded are written, and only into the
            // settings in memory until the next save.
            SaveColumnWidths();
        }

        /// <summary>
        /// Walks visual parents until the root. It is true when ancestor is met, including when
        /// source is ancestor itself.
        /// </summary>
        private static bool IsWithin(DependencyObject source, DependencyObject ancestor)
        {
            while (source != null)
            {
                if (ReferenceEquals(source, ancestor)) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Closing runs SavePlacement, so Escape keeps the layout just like the close
                // button.
                Close();
            }
            else if (e.Key == Key.F5)
            {
                // Reruns the current value without awaiting. Marking F5 handled stops it from
                // reaching anything else.
                RunLookupAsync();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Every await resumes on the UI thread (ConfigureAwait(true)), so fields and controls are
        /// touched safely after the query. Steps run in order: licence, settings reload, value
        /// check, connection, request, query. Each early exit puts a message in place of the rows.
        /// </summary>
        private async Task RunLookupAsync()
        {
            if (!EnforceLicense()) return;

            // A change made in Settings reaches the open window by reading the file again.
            ReloadSettings();

            if (string.IsNullOrEmpty(_value))
            {
                // The four-argument overload, so the footer reads "Select a cell to look it up"
                // instead of the value followed by "no records".
                ShowMessage("Select a cell to look it up", "Nothing to look up", "Select a cell with a value in Excel, then run Lookup.", false);
                return;
            }

            ConnectionSettings connection = BuildConnection();
            // The connection comes from the active lookup's named connection, the first usable
            // saved connection, or the legacy single-connection fields, in that order; see
            // BuildConnection.
            if (!connection.IsUsable)
            {
                ShowMessage("No database configured", "Open Settings and fill in the Connections page, then try again.", true);
                return;
            }

            LookupRequest request;
            try
            {
                // BuildRequest throws InvalidOperationException for a lookup with no table or
                // search column, and its text is shown to the user as is.
                request = BuildRequest();
            }
            catch (Exception e)
            {
                ShowMessage("Cannot build the query", e.Message, true);
                return;
            }

            // Cancelling ends any older lookup still awaiting the database. It leaves through its
            // OperationCanceledException or its IsCancellationRequested check and does not touch
            // the window.
            if (_inFlight != null) _inFlight.Cancel();
            _inFlight = new CancellationTokenSource();
            CancellationToken token = _inFlight.Token;

            // The footer shows "searching…" while the previous rows stay visible until the new
            // answer replaces them.
            _footerLeft.Text = _value + FooterDot + "searching…";
            _footerLeft.Foreground = MutedBrush;
            _footerRight.Text = string.Empty;

            // Elapsed time covers creating the data source as well as the query itself.
            DateTime started = DateTime.UtcNow;
            try
            {
                LookupResult result = await LookupDataSourceFactory.Create(connection).LookupAsync(request, token).ConfigureAwait(true);
                // A lookup overtaken during the await drops its result, even if the result arrived
                // complete.
                if (token.IsCancellationRequested) return;
                // Checked again after the await, so a licence that lapsed during a slow query
                // still keeps the rows off screen.
                if (!EnforceLicense()) return;

                _result = result;
                ShowResult(result, DateTime.UtcNow - started);
            }
            catch (OperationCanceledException)
            {
                // A newer request is on its way; leave the window to it.
            }
            catch (Exception e)
            {
                // GetBaseException gives the innermost exception's message, which is usually the
                // database's own error text rather than a wrapper's.
                ShowMessage("Lookup failed", e.GetBaseException().Message, true);
            }
        }

        /// <summary>
        /// Checks the licence; when it is not valid, any running lookup is cancelled and the
        /// reason is shown instead of results.
        /// </summary>
        private bool EnforceLicense()
        {
            // An empty string from LicenseAccess.Check means allowed. Any other text is the reason
            // shown to the user. The window's first lookup is a first use, so it starts the trial
            // when none is on record.
            return ApplyLicenseDecision(LicenseAccess.Check(
                                            () => new LicenseManager(BrareLorSettings.SettingsDirectory, null, null, null, true).GetState()));
        }

        /// <summary>
        /// Expects a non-null message, because Length is read directly. "" allows and anything else
        /// refuses.
        /// </summary>
        private bool ApplyLicenseDecision(string message)
        {
            if (message.Length == 0)
            {
                _licenseMessage = string.Empty;
                return true;
            }

            // A refusal cancels the running query and forgets the result, so "Write value" and
            // FitToContent find nothing to work with.
            if (_inFlight != null) _inFlight.Cancel();
            _result = LookupResult.Empty;

            // Once per change of reason, but always while results are showing, so no results stay
            // on screen without a valid licence.
            if (_licenseMessage != message || _grid.ItemsSource != null) ShowMessage("License required", message, true);
            // Stored so that later ticks with the same reason do not redraw the message while the
            // grid is already empty.
            _licenseMessage = message;

            return false;
        }

        private void ShowResult(LookupResult result, TimeSpan elapsed)
        {
            if (result.Rows.Count == 0)
            {
                // An empty lookup closes the pane instead of filling it with "no records found".
                CloseAfterEmptyResult();
                return;
            }

            // Columns are rebuilt from the result's header names with the labels of the lookup
            // that ran applied, and widths and colours are matched by those displayed names.
            LookupProfileEntry profile = FindActiveProfile();
            // Labels come from the profile that ran, or from the legacy LookupColumnLabels when
            // there is no profile. The saved widths and colours are then matched against these
            // displayed labels.
            BuildColumns(LookupQueryBuilder.ApplyLabels(result.Columns, profile != null ? profile.ColumnLabels : _settings.LookupColumnLabels));

            // Columns bind by position with paths like "[0]", so each row's values are read
            // through ResultRow's indexer.
            _grid.ItemsSource = result.Rows.Select(row => new ResultRow(row)).ToList();
            _spinner.Visibility = Visibility.Collapsed;
            _messagePanel.Visibility = Visibility.Collapsed;
            // Goes back to the top-left corner, so a new result does not open scrolled to where
            // the previous one was left.
            ScrollToTop();

            // For the value A-100 with one row in 42 ms, the footer reads "A-100   ·   1 record
            // ·   live DB   ·   42 ms".
            string text = _value + FooterDot + result.Rows.Count.ToString(CultureInfo.InvariantCulture) + (result.Rows.Count == 1 ? " record" : " records");
            text += FooterDot + "live DB" + FooterDot + ((int)elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " ms";
            if (result.Truncated) text += FooterDot + "result limit reached";

            _footerLeft.Text = text;
            // A capped result shows its footer in the warning colour.
            _footerLeft.Foreground = result.Truncated ? WarnBrush : MutedBrush;
            _footerRight.Text = string.Empty;

            // Queued at Loaded priority, so the Auto columns are measured and their ActualWidth is
            // real when FitToContent adds them up.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FitToContent));
        }

        private void ShowMessage(string title, string body, bool isError)
        {
            // The footer gets the value and "lookup failed" for errors, or the value and "no
            // records" otherwise, for example "A-100   ·   lookup failed".
            ShowMessage(_value + FooterDot + (isError ? "lookup failed" : "no records"), title, body, isError);
        }

        // Closes this pane through a dispatched Close, which a newer lookup can still call off.
        private void CloseAfterEmptyResult()
        {
            if (!IsVisible) Hide();

            // The queued Close runs at Background priority, after pending input and layout. A
            // LookUp that arrives before then clears the flag and keeps the window.
            _closingOnEmpty = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                                                                             {
                                                                                 if (_closingOnEmpty) Close();
                                                                             }));
        }

        private void ShowMessage(string footerText, string title, string body, bool isError)
        {
            // Only the rows go. The columns stay, so their headers remain visible above the
            // message. _result is left as it was.
            _grid.ItemsSource = null;

            _spinner.Visibility = Visibility.Collapsed;
            _messagePanel.Visibility = Visibility.Visible;
            _messageTitle.Text = title;
            _messageTitle.Foreground = isError ? ErrorBrush : InkBrush;
            _messageBody.Text = body;

            _footerLeft.Text = footerText;
            _footerLeft.Foreground = MutedBrush;
            _footerRight.Text = string.Empty;
        }

        /// <summary>
        /// Three dots fade from 25% to full opacity over 600 ms and back, forever. Each starts 200
        /// ms after the one before (0, 200, 400 ms), so the pulse runs left to right.
        /// </summary>
        private void BuildSpinner()
        {
            _spinner.Orientation = Orientation.Horizontal;
            _spinner.HorizontalAlignment = HorizontalAlignment.Center;
            _spinner.Margin = new Thickness(0, 0, 0, 10);
            _spinner.Visibility = Visibility.Collapsed;

            for (int i = 0; i < 3; i++)
            {
                Ellipse dot = new Ellipse
                              {
                                  Width = 6,
                                  Height = 6,
                                  Fill = MutedBrush,
                                  Margin = new Thickness(3, 0, 3, 0),
                                  Opacity = 0.25
                              };

                DoubleAnimation pulse = new DoubleAnimation
                                        {
                                            From = 0.25,
                                            To = 1.0,
                                            Duration = new Duration(TimeSpan.FromMilliseconds(600)),
                                            AutoReverse = true,
                                            RepeatBehavior = RepeatBehavior.Forever,
                                            BeginTime = TimeSpan.FromMilliseconds(i * 200)
                                        };
                dot.BeginAnimation(OpacityProperty, pulse);

                _spinner.Children.Add(dot);
            }
        }

        // The spinner shows until the first answer lands.
        private void ShowWaiting()
        {
            // Title and body are emptied, so only the dots show.
            _messageTitle.Text = string.Empty;
            _messageBody.Text = string.Empty;
            _spinner.Visibility = Visibility.Visible;
            _messagePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sizes the window to its content, within the work area. A restored width or height is
        /// kept on the first fit, and a window that was fitted before keeps its height.
        /// </summary>
        private void FitToContent()
        {
            // There is nothing to fit before a result with rows and built columns.
            if (_result.Rows.Count == 0 || _grid.Columns.Count == 0) return;

            double columnWidth = _grid.Columns.Sum(column => column.ActualWidth);
            // A zero sum means the columns are not measured yet, and fitting stops.
            if (columnWidth <= 0) return;

            // True when a global height was restored at start or this lookup has fitted before.
            // Either way, the height is left alone further down.
            bool restored = _hasRestoredSize || _hasFitted;
            // Set before anything returns below, so every later fit for this lookup keeps the
            // height.
            _hasFitted = true;

            Rect work = SystemParameters.WorkArea;

            // The width follows the data, but never beyond the available screen, where the grid
            // scrolls instead.
            double wanted = columnWidth + 16 + 18;
            // Width is the column total plus 34, clamped between MinWindowWidth and 80 less than
            // the work area width. Columns of 900 give 934; columns of 300 give 334, raised to
            // 460.
            wanted = Math.Max(MinWindowWidth, Math.Min(wanted, work.Width - 80));

            // Rows up to the scroll limit, plus header, footer and frame.
            double contentHeight = Math.Min(_result.Rows.Count, MaxRowsBeforeScroll) * RowHeight + HeaderHeight + 66;
            // Five rows give 5 × 20 + 25 + 66 = 191. Forty rows are capped at 18, giving 451. The
            // result is then clamped to the work area less 80.
            contentHeight = Math.Max(MinWindowHeight, Math.Min(contentHeight, work.Height - 80));

            // The width follows the data unless a saved global width was restored and this is the
            // very first fit.
            if (!_hasRestoredWidth || _hasFittedWidth) Width = wanted;
            _hasFittedWidth = true;

            // A height already restored or fitted stays, and so does the position.
            if (restored) return;

            // The height the active lookup was last left at wins over the content height.
            Height = _storedHeight.HasValue ? Math.Max(MinWindowHeight, Math.Min(_storedHeight.Value, work.Height - 80)) : contentHeight;

            // With a restored position, only Top moves, so the bottom edge stays inside the work
            // area. For example, Top 900 and Height 451 on a work area ending at 1040 give Top
            // 589.
            if (_hasRestoredPosition)
            {
                Top = Math.Max(work.Top, Math.Min(Top, work.Bottom - Height));
                return;
            }

            CenterOnScreen();
        }

        private void CenterOnScreen()
        {
            Rect work = SystemParameters.WorkArea;

            // SystemParameters.WorkArea is the primary monitor's work area. A 460 by 240 window on
            // a 1920 by 1040 work area lands at Left 730 and Top 256.
            Left = work.Left + Math.Max(0, (work.Width - Width) * 0.5);

            // Slightly above the true middle, so the header is where the eye lands first.
            Top = work.Top + Math.Max(0, (work.Height - Height) * 0.32);
        }

        // The last position is restored only while the setting is on; otherwise the window opens
        // centred at its default size.
        private void RestorePlacement()
        {
            // Without the setting or a saved position, the window opens at 460 by 240, centred.
            if (!_settings.ViewerRestorePosition || _settings.ViewerLeft == null || _settings.ViewerTop == null)
            {
                Width = MinWindowWidth;
                Height = 240;
                CenterOnScreen();
                return;
            }

            Rect work = SystemParameters.WorkArea;
            // Clamped so at least 200 units stay inside the right edge and 120 above the bottom. A
            // saved Left of 3000 on a 1920-wide work area becomes 1720.
            Left = Math.Max(work.Left, Math.Min(_settings.ViewerLeft.Value, work.Right - 200));
            Top = Math.Max(work.Top, Math.Min(_settings.ViewerTop.Value, work.Bottom - 120));
            _hasRestoredPosition = true;

            if (_settings.ViewerWidth != null)
            {
                // The saved width is only raised to the minimum, not clamped to the screen.
                // FitToContent keeps it on the first fit.
                Width = Math.Max(MinWindowWidth, _settings.ViewerWidth.Value);
                _hasRestoredWidth = true;
            }
            else
            {
                Width = MinWindowWidth;
            }

            if (_settings.ViewerHeight != null)
            {
                Height = Math.Max(MinWindowHeight, _settings.ViewerHeight.Value);
                // A restored height makes even the first fit keep it.
                _hasRestoredSize = true;
            }
            else
            {
                Height = 240;
            }
        }

        // Written whenever the pane closes, so it comes back where it was left.
        private void SavePlacement()
        {
            // Nothing is written unless position restore or width saving is on.
            if (!_settings.ViewerRestorePosition && !_settings.ViewerSaveColumnWidths) return;
            try
            {
                // A maximised or minimised window saves its restore bounds, so the next start
                // opens at its normal size.
                Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;

                if (_settings.ViewerRestorePosition)
                {
                    _settings.ViewerLeft = bounds.Left;
                    _settings.ViewerTop = bounds.Top;
                    _settings.ViewerWidth = bounds.Width;
                    _settings.ViewerHeight = bounds.Height;
                }

                LookupProfileEntry profile = FindActiveProfile();
                // The active lookup's own size is written whenever this method gets past its first
                // check, even if position restore is off.
                if (profile != null) profile.WindowSize = bounds.Width.ToString("0.#", CultureInfo.InvariantCulture) + "x" + bounds.Height.ToString("0.#", CultureInfo.InvariantCulture);

                // The current layout belongs to the lookup being looked at, and is remembered with it.
                SaveColumnWidths();

                // One save writes the global placement, the lookup's size and its widths together.
                _settings.Save();
            }
            catch (Exception)
            {
                // Not worth interrupting a close over.
            }
        }

        // ------------------------------------------------------------------ queries

        private LookupProfileEntry FindActiveProfile()
        {
            // With no profiles, null sends BuildRequest to the legacy single-lookup settings.
            List<LookupProfileEntry> profiles = _settings.Profiles;
            if (profiles == null || profiles.Count == 0) return null;

            // The named active lookup is found by name, ignoring case. A name that matches no
            // profile falls through to the first usable one.
            if (!string.IsNullOrWhiteSpace(_settings.ActiveProfile))
            {
                foreach (LookupProfileEntry entry in profiles)
                {
                    if (string.Equals(entry.Name, _settings.ActiveProfile, StringComparison.OrdinalIgnoreCase)) return entry;
                }
            }

            // Otherwise the first lookup that is set up wins, and only an installation with none
            // of them falls back to the first row.
            foreach (LookupProfileEntry entry in profiles)
            {
                // The first usable lookup is chosen when no active lookup is named or found.
                if (entry.IsUsable) return entry;
            }

            // This may return an entry that is not usable. BuildRequest then reports what that
            // lookup is missing.
            return profiles[0];
        }

        private ConnectionEntry FindConnectionFor(LookupProfileEntry profile)
        {
            // Null means no saved connections, and BuildConnection then uses the legacy connection
            // fields.
            List<ConnectionEntry> saved = _settings.Connections;
            if (saved == null || saved.Count == 0) return null;

            // A connection named by the lookup is taken even if it is not usable.
            // BuildConnection's result then fails IsUsable and shows the configuration message.
            if (profile != null && !string.IsNullOrWhiteSpace(profile.ConnectionName))
            {
                foreach (ConnectionEntry entry in saved)
                {
                    if (string.Equals(entry.Name, profile.ConnectionName, StringComparison.OrdinalIgnoreCase)) return entry;
                }
            }

            // If the lookup names no connection, or the name is not found, the first usable saved
            // connection is used.
            foreach (ConnectionEntry entry in saved)
            {
                if (entry.IsUsable) return entry;
            }

            return null;
        }

        private ConnectionSettings BuildConnection()
        {
            // Port and charset are resolved for the parsed kind by LookupDataSourceFactory. The
            // timeout always comes from the global setting.
            ConnectionEntry entry = FindConnectionFor(FindActiveProfile());
            if (entry != null)
            {
                // The kind text is parsed through LookupDataSourceFactory.ParseKind, the same
                // parser the legacy branch below uses.
                DataSourceKind kind = LookupDataSourceFactory.ParseKind(entry.Kind);
                return new ConnectionSettings
                       {
                           Kind = kind,
                           Host = entry.Host,
                           Port = LookupDataSourceFactory.ResolvePort(kind, entry.Port),
                           Database = entry.Database,
                           User = entry.User,
                           Password = entry.Password,
                           WindowsAuthentication = entry.WindowsAuthentication,
                           TrustServerCertificate = entry.TrustServerCertificate,
                           Charset = LookupDataSourceFactory.ResolveCharset(kind, entry.Charset),
                           TimeoutSeconds = _settings.CommandTimeoutSeconds
                       };
            }

            // Installations configured before connections were separate keep working untouched.
            DataSourceKind legacyKind = LookupDataSourceFactory.ParseKind(_settings.DataSourceKind);
            return new ConnectionSettings
                   {
                       Kind = legacyKind,
                       Host = _settings.ConnectionHost,
                       Port = LookupDataSourceFactory.ResolvePort(legacyKind, _settings.ConnectionPort),
                       Database = _settings.ConnectionDatabase,
                       User = _settings.ConnectionUser,
                       Password = _settings.ConnectionPassword,
                       WindowsAuthentication = _settings.ConnectionWindowsAuth,
                       TrustServerCertificate = _settings.ConnectionTrustCertificate,
                       Charset = LookupDataSourceFactory.ResolveCharset(legacyKind, _settings.ConnectionCharset),
                       TimeoutSeconds = _settings.CommandTimeoutSeconds
                   };
        }

        private LookupRequest BuildRequest()
        {
            // Three shapes of request: the legacy settings when there is no profile, the profile's
            // own query text when it is advanced, or a simple table search built from the profile.
            LookupProfileEntry profile = FindActiveProfile();

            if (profile == null)
            {
                // No saved lookups at all: run whatever definition is in the legacy settings.
                if (string.Equals(_settings.LookupQueryMode, "Advanced", StringComparison.OrdinalIgnoreCase))
                {
                    return new LookupRequest
                           {
                               Mode = LookupQueryMode.Advanced,
                               QueryText = _settings.LookupQueryText,
                               Value = _value,
                               Limit = _settings.LookupLimit,
                               TimeoutSeconds = _settings.CommandTimeoutSeconds
                           };
                }

                // Legacy mode is Advanced only for the text "Advanced", ignoring case. Anything
                // else is a simple lookup and needs both a table and a search column.
                if (string.IsNullOrWhiteSpace(_settings.LookupTable) || string.IsNullOrWhiteSpace(_settings.LookupSearchColumn))
                    throw new InvalidOperationException("No table is configured yet. Open Settings and choose a table and a search column on the Lookup page.");

                return new LookupRequest
                       {
                           Mode = LookupQueryMode.Simple,
                           Table = _settings.LookupTable,
                           SearchColumn = _settings.LookupSearchColumn,
                           Columns = LookupQueryBuilder.ParseColumns(_settings.LookupDisplayColumns),
                           Sorts = LookupQueryBuilder.ParseSorts(_settings.LookupSortColumns),
                           MatchMode = LookupQueryBuilder.ParseMatchMode(_settings.LookupMatchMode),
                           Value = _value,
                           Limit = _settings.LookupLimit,
                           TimeoutSeconds = _settings.CommandTimeoutSeconds
                       };
            }

            // An advanced lookup runs its own query text. A lookup limit of 0 or less falls back
            // to the global LookupLimit.
            if (profile.IsAdvanced)
            {
                return new LookupRequest
                       {
                           Mode = LookupQueryMode.Advanced,
                           QueryText = profile.QueryText,
                           Value = _value,
                           Limit = profile.Limit > 0 ? profile.Limit : _settings.LookupLimit,
                           TimeoutSeconds = _settings.CommandTimeoutSeconds
                       };
            }

            // Missing parts are reported by throwing. RunLookupAsync shows the text under "Cannot
            // build the query".
            if (string.IsNullOrWhiteSpace(profile.Table) || string.IsNullOrWhiteSpace(profile.SearchColumn))
                throw new InvalidOperationException("“" + profile.Name + "” has no table or search column configured yet. Open Settings and finish setting it up on the Lookups page.");

            return new LookupRequest
                   {
                       Mode = LookupQueryMode.Simple,
                       Table = profile.Table,
                       SearchColumn = profile.SearchColumn,
                       Columns = LookupQueryBuilder.ParseColumns(profile.DisplayColumns),
                       Sorts = LookupQueryBuilder.ParseSorts(profile.SortColumns),
                       MatchMode = LookupQueryBuilder.ParseMatchMode(profile.MatchMode),
                       Value = _value,
                       Limit = profile.Limit > 0 ? profile.Limit : _settings.LookupLimit,
                       TimeoutSeconds = _settings.CommandTimeoutSeconds
                   };
        }

        // ------------------------------------------------------------------ grid columns

        // WPF does not reliably reset a grid to its first row and column on a fresh result:
        // the scroll keeps whatever the previous result left it at.
        private void ScrollToTop()
        {
            // Before the grid's template is applied there is no ScrollViewer, and nothing happens.
            ScrollViewer scroll = FindScrollViewer(_grid);
            if (scroll == null) return;

            scroll.ScrollToTop();
            scroll.ScrollToLeftEnd();
        }

        /// <summary>
        /// Depth-first, in child order. It returns the first ScrollViewer met, or null.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer found) return found;

                ScrollViewer nested = FindScrollViewer(child);
                if (nested != null) return nested;
            }
            return null;
        }

        private void BuildColumns(IReadOnlyList<string> headers)
        {
            // The outgoing columns' widths are saved before clearing. They are keyed by label, so
            // a new column with the same label picks its width up again from LoadColumnWidths.
            SaveColumnWidths();
            _grid.Columns.Clear();

            // Widths and colours are read once per rebuild, from the active lookup.
            Dictionary<string, double> widths = LoadColumnWidths();
            Dictionary<string, string> colors = LoadColumnColors();
            for (int index = 0; index < headers.Count; index++)
            {
                string header = headers[index];

                // Each column binds by position, so the third header reads "[2]" from its row.
                // MinWidth 24 keeps a dragged column from disappearing.
                DataGridTextColumn column = new DataGridTextColumn
                {
                    Header = header,
                    Binding = new Binding("[" + index.ToString(CultureInfo.InvariantCulture) + "]"),
                    MinWidth = 24,
                    ElementStyle = _cellTextStyle
                };

                // A saved width wins; otherwise Auto, so the grid sizes each column to its own
                // content and header.
                double width;
                // A stored width of 0 or less counts as none, and the column falls back to Auto.
                column.Width = widths.TryGetValue(header, out width) && width > 0 ? new DataGridLength(width) : DataGridLength.Auto;

                string colorName;
                // A label with no stored colour gets null and the base style.
                ApplyColumnColor(column, colors.TryGetValue(header, out colorName) ? colorName : null);
                _grid.Columns.Add(column);
            }
        }

        // Colour is a cell style, shared by every column painted that colour. The header keeps
        // its own colours and its resize grip.
        private void ApplyColumnColor(DataGridColumn column, string colorName)
        {
            // A null or unknown colour name gives the base style.
            ColumnColor color = ColumnPalette.Find(colorName);
            column.CellStyle = color == null ? _baseCellStyle : TintedCellStyle(color);
        }

        private Style TintedCellStyle(ColumnColor color)
        {
            Style tinted;
            // The cache is keyed by colour name, ignoring case, so every column of one colour
            // shares one Style.
            if (_tintedCellStyles.TryGetValue(color.Name, out tinted)) return tinted;

            // Based on the untinted cell style, so a tinted cell keeps every behaviour of a plain
            // one — only the background changes. One style per colour is cached and shared.
            tinted = new Style(typeof(DataGridCell), _baseCellStyle);
            // Only the background is added. Hover and selection triggers come from the base style.
            tinted.Setters.Add(new Setter(BackgroundProperty, Paint(color.Fill)));
            _tintedCellStyles[color.Name] = tinted;
            return tinted;
        }

        // The column colours stored on the active lookup, by column header.
        private Dictionary<string, string> LoadColumnColors()
        {
            // With no active lookup, the parser gets null.
            return ColumnPalette.Parse(FindActiveProfile()?.ColumnColors);
        }

        private void RecolorColumns(Dictionary<string, string> marks)
        {
            // Every column is repainted from marks. A column missing from marks goes back to the
            // base style, and a column whose header is not a string is left as it is.
            foreach (DataGridColumn column in _grid.Columns)
            {
                string header = column.Header as string;
                if (header == null) continue;

                string colorName;
                ApplyColumnColor(column, marks.TryGetValue(header, out colorName) ? colorName : null);
            }
        }

        private void OnColumnHeaderRightClick(object sender, MouseButtonEventArgs e)
        {
            DataGridColumnHeader header = sender as DataGridColumnHeader;
            // Anything outside _grid is ignored.
            if (header == null || !IsVisualWithin(header, _grid)) return;

            // Columns are identified by their string label, the same key the colours are stored
            // under.
            string name = header.Column?.Header as string;
            if (name == null) return;

            // The cog menu closes, so only one popup is open at a time.
            if (_menuPopup != null && _menuPopup.IsOpen) _menuPopup.IsOpen = false;
            ShowColorMenu(header, name);
            // Marked handled, so the right-click goes no further once the colour menu is open.
            e.Handled = true;
        }

        private void ShowColorMenu(DataGridColumnHeader header, string columnName)
        {
            string current;
            // current stays null when the column has no stored colour.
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

            // At most four swatches per row.
            WrapPanel swatches = new WrapPanel { Margin = new Thickness(9, 0, 9, 4), MaxWidth = 80 };
            TextBlock hovered = new TextBlock(); // names the colour under the mouse
            // Starts with the current colour's label, or a single space that keeps the line's
            // height when there is none. Hovering a swatch replaces it.
            hovered.Text = ColumnPalette.Find(current)?.Label ?? " ";
            hovered.FontSize = 11;
            hovered.Foreground = MutedBrush;
            hovered.Margin = new Thickness(13, 0, 13, 4);
            hovered.TextTrimming = TextTrimming.CharacterEllipsis;

            foreach (ColumnColor color in ColumnPalette.Colors)
            {
                swatches.Children.Add(CreateColorSwatch(color, columnName, current, hovered));
            }
            panel.Children.Add(swatches);
            panel.Children.Add(hovered);

            panel.Children.Add(new Border { Height = 1, Background = MenuLineBrush, Margin = new Thickness(13, 4, 13, 4) });
            // "No colour" is enabled only when the column currently has a colour that
            // ColumnPalette recognises.
            panel.Children.Add(CreateMenuRow("No colour", string.Empty, ColumnPalette.Find(current) != null, delegate { SetColumnColor(columnName, null); }));

            Border menu = new Border
                          {
                              Background = SurfaceBrush,
                              BorderBrush = MenuLineBrush,
                              BorderThickness = new Thickness(1),
                              CornerRadius = new CornerRadius(6),
                              Child = panel,
                              SnapsToDevicePixels = true,
                              UseLayoutRounding = true,
                              Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.18 }
                          };

            // Opens below the header that was right-clicked, reusing one popup.
            if (_colorPopup == null) _colorPopup = new Popup { AllowsTransparency = true, StaysOpen = false, Placement = PlacementMode.Bottom };
            _colorPopup.PlacementTarget = header;
            _colorPopup.Child = new Border { Padding = new Thickness(12), Background = Brushes.Transparent, Child = menu };
            _colorPopup.IsOpen = true;
        }

        /// <summary>
        /// Walks visual parents until the root. It is true when ancestor is met, including when
        /// source is ancestor itself.
        /// </summary>
        private static bool IsVisualWithin(DependencyObject source, DependencyObject ancestor)
        {
            while (source != null)
            {
                if (ReferenceEquals(source, ancestor)) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        private FrameworkElement CreateColorSwatch(ColumnColor color, string columnName, string current, TextBlock hovered)
        {
            // The current colour is marked with a 2-unit ink ring. A corner radius of 7 on a
            // 14-unit square makes each swatch a circle.
            bool selected = string.Equals(color.Name, current, StringComparison.OrdinalIgnoreCase);

            Border swatch = new Border
                            {
                                Width = ColorSwatchSize,
                                Height = ColorSwatchSize,
                                CornerRadius = new CornerRadius(7),
                                Background = Paint(color.Swatch),
                                BorderBrush = selected ? InkBrush : Brushes.Transparent,
                                BorderThickness = new Thickness(selected ? 2 : 0),
                                Margin = new Thickness(3),
                                Cursor = Cursors.Hand,
                                SnapsToDevicePixels = true
                            };

            // Hover names the colour. Leaving the swatch does not restore the previous label.
            swatch.MouseEnter += delegate { hovered.Text = color.Label; };
            // A click applies and saves the colour at once; see SetColumnColor.
            swatch.MouseLeftButtonUp += delegate { SetColumnColor(columnName, color.Name); };
            return swatch;
        }

        // Applies and saves immediately. The colours are stored as one string per lookup.
        private void SetColumnColor(string columnName, string colorName)
        {
            // The colour popup closes first, even if the save below fails.
            if (_colorPopup != null) _colorPopup.IsOpen = false;

            try
            {
                LookupProfileEntry profile = FindActiveProfile();
                // Without an active lookup, colours have nowhere to be stored and nothing changes.
                if (profile == null) return;

                Dictionary<string, string> marks = ColumnPalette.Parse(profile.ColumnColors);
                // A null or unknown colour name removes the column's entry. Any other name is set
                // or replaces the old one.
                if (ColumnPalette.Find(colorName) == null) marks.Remove(columnName); else marks[columnName] = colorName;

                profile.ColumnColors = ColumnPalette.Encode(marks);
                // Saved to the file at once, unlike widths, which wait for a switch or close.
                _settings.Save();

                // All columns are repainted from the saved marks, so every column shows what the
                // settings now hold.
                RecolorColumns(marks);
            }
            catch (Exception)
            {
                // A colour that cannot be saved is not worth an error message.
            }
        }

        private Dictionary<string, double> LoadColumnWidths()
        {
            // With width saving off, the dictionary is empty and every column opens at Auto.
            if (!_settings.ViewerSaveColumnWidths) return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // The widths belong to the lookup that produced the columns, so a result shaped by one
            // lookup never inherits the width of the same column in another.
            string stored = FindActiveProfile()?.ColumnWidths;
            // A lookup with no widths of its own falls back to the global ViewerColumnWidths.
            if (string.IsNullOrWhiteSpace(stored)) stored = _settings.ViewerColumnWidths;

            return PaneDisplayState.ReadWidths(stored);
        }

        // Whatever the user last dragged is what the pane opens at, so a column that was widened
        // stays widened between lookups and between sessions.
        private void SaveColumnWidths()
        {
            // Nothing is saved with width saving off or with no columns built. That empty case is
            // what a lookup switch relies on to avoid carrying widths across.
            if (!_settings.ViewerSaveColumnWidths || _grid.Columns.Count == 0) return;

            // Starts from the stored widths, so columns of this lookup that are absent from the
            // current result keep their saved widths.
            Dictionary<string, double> widths = LoadColumnWidths();
            foreach (DataGridColumn column in _grid.Columns)
            {
                string header = column.Header as string;
                // Auto columns are skipped, so only widths that were dragged or loaded from
                // storage are written.
                if (column.Width.IsAuto || header == null || column.ActualWidth <= 0) continue;
                // Rounded to one decimal: 123.456 is stored as 123.5.
                widths[header] = Math.Round(column.ActualWidth, 1);
            }

            string encoded = PaneDisplayState.EncodeWidths(widths);

            LookupProfileEntry profile = FindActiveProfile();
            // The widths go into the lookup in memory; the file is written by the next settings
            // save.
            if (profile != null) profile.ColumnWidths = encoded;

            // Also written globally, as the fallback LoadColumnWidths reads for a lookup with no
            // widths of its own.
            _settings.ViewerColumnWidths = encoded;
        }

        // ------------------------------------------------------------------ styling

        // The text style shared by the cells of every lookup column.
        private static Style CreateCellTextStyle()
        {
            // Used as every text column's ElementStyle, so all cells trim long values with an
            // ellipsis instead of wrapping.
            return new Style(typeof(TextBlock))
                   {
                       Setters =
                       {
                           new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                           new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center),
                           // Padding on both sides, so right-aligned numbers keep a gap before the
                           // next column's edge instead of sitting flush against it.
                           new Setter(TextBlock.MarginProperty, new Thickness(3, 0, 3, 0)),
                           // Tabular figures, so numeric columns line up.
                           new Setter(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular)
                       }
                   };
        }

        private static Style CreateCellStyle()
        {
            // The right border of 1 draws the vertical column rules. A null FocusVisualStyle
            // removes the dashed focus rectangle from clicked cells.
            Style style = new Style(typeof(DataGridCell))
                          {
                              Setters =
                              {
                                  new Setter(PaddingProperty, new Thickness(0)),
                                  new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 0)),
                                  new Setter(BorderBrushProperty, ColumnRuleBrush),
                                  new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                                  new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                                  new Setter(ForegroundProperty, InkBrush),
                                  new Setter(FocusVisualStyleProperty, null)
                              }
                          };

            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(BackgroundProperty, CellHoverBrush));
            style.Triggers.Add(hover);

            // Added after the hover trigger, and later triggers win, so a selected cell under the
            // mouse shows the selected colour.
            Trigger selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(BackgroundProperty, SelectedBrush));
            selected.Setters.Add(new Setter(ForegroundProperty, InkBrush));
            style.Triggers.Add(selected);

            return style;
        }

        private static Style CreateRowStyle()
        {
            // Rows draw no borders of their own. Row lines come only from the grid's horizontal
            // grid lines.
            return new Style(typeof(DataGridRow))
                   {
                       Setters =
                       {
                           new Setter(BorderThicknessProperty, new Thickness(0)),
                           new Setter(BorderBrushProperty, Brushes.Transparent)
                       }
                   };
        }

        private static Style CreateHeaderStyle()
        {
            // A right and bottom border on each header continues the cells' column rules and draws
            // the line under the header row.
            Style style = new Style(typeof(DataGridColumnHeader))
                          {
                              Setters =
                              {
                                  new Setter(BackgroundProperty, HeaderBrush),
                                  new Setter(ForegroundProperty, HeaderInkBrush),
                                  new Setter(FontSizeProperty, 12.0),
                                  new Setter(FontWeightProperty, FontWeights.SemiBold),
                                  new Setter(PaddingProperty, new Thickness(3, 3, 3, 3)),
                                  new Setter(BorderBrushProperty, HeaderRuleBrush),
                                  new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
                                  new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                                  new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center)
                              }
                          };

            // A single-line header text that trims with an ellipsis instead of wrapping.
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            // A binding with no path binds to the header content itself, the label string.
            text.SetBinding(TextBlock.TextProperty, new Binding());
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            style.Setters.Add(new Setter(ContentTemplateProperty, new DataTemplate { VisualTree = text }));

            return style;
        }

        // ------------------------------------------------------------------ brushes

        // Frozen brushes for the pane's palette.
        private static Brush Paint(string hex)
        {
            // A text that is not a colour makes ConvertFromString throw. Frozen brushes are
            // read-only, so one brush can be shared by every static field and style that uses it.
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        private static readonly Brush InkBrush = Paint("#000000");
        private static readonly Brush MutedBrush = Paint("#52606D");
        private static readonly Brush LineBrush = Paint("#BFD0DC");
        private static readonly Brush TableBorderBrush = Paint("#526F7C");
        private static readonly Brush SurfaceBrush = Paint("#FFFFFF");
        private static readonly Brush PanelBrush = Paint("#FFFFFF");
        private static readonly Brush HeaderBrush = Paint("#CFE3EC");
        private static readonly Brush HeaderInkBrush = Paint("#052F42");
        private static readonly Brush HeaderRuleBrush = Paint("#93AAB6");
        private static readonly Brush GridLineBrush = Paint("#CDD8E0");
        /// <summary>
        /// Cell column rules use the header rule's brush, so the vertical lines run unbroken from
        /// header to rows.
        /// </summary>
        private static readonly Brush ColumnRuleBrush = HeaderRuleBrush;
        private static readonly Brush FooterBrush = Paint("#F2F4F6");
        private static readonly Brush SelectedBrush = Paint("#C9E6EF");
        private static readonly Brush CellHoverBrush = Paint("#EAF4F8");

        // The popup menu, on its own white field.
        private static readonly Brush MenuInkBrush = Paint("#1F2933");
        private static readonly Brush MenuMutedBrush = Paint("#5E6A78");
        private static readonly Brush MenuLineBrush = Paint("#C9D3DF");
        private static readonly Brush MenuHoverBrush = Paint("#E8F3F7");
        private static readonly Brush DisabledInkBrush = Paint("#A8B4BD");

        private static readonly Brush ErrorBrush = Paint("#B3261E");
        private static readonly Brush WarnBrush = Paint("#8A5B00");
    }
}
