/*
 * Builds the settings window's option sections, validates and saves them, and tracks unsaved
 * edits. The section builders add shared editor controls to stack panels and wire buttons that
 * change `_settings` in memory or open dialogs. `WatchForChanges` hooks edit events across the
 * visual tree, and each event marks the window dirty unless `_suspendDirtyWatch` is set. Save and
 * Apply both go through `TrySave`, which checks every numeric field and the advanced query before
 * copying control values into `_settings` and calling `Save`. `LoadProfiles` must run before
 * profiles, the active profile and the flat lookup fields are written back, and `_profilesLoaded`
 * records that it has.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BrareLor.Core;

namespace BrareLor.Viewer
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Replaces the whole `ListBoxItem` template with a rounded `Border` named "Bd". Background
        /// and Padding reach that border through TemplateBinding, so the style setters above still
        /// take effect. The triggers then target "Bd" by name. Setting FocusVisualStyle to null
        /// removes the dashed keyboard focus rectangle.
        /// </summary>
        private Style CreateRecordItemStyle()
        {
            Style style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(ListBoxItem.PaddingProperty, new Thickness(10, 6, 2, 6)));
            style.Setters.Add(new Setter(ListBoxItem.FontSizeProperty, 12d));
            style.Setters.Add(new Setter(ListBoxItem.ForegroundProperty, InkBrush));
            style.Setters.Add(new Setter(ListBoxItem.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(ListBoxItem.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(ListBoxItem.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(ListBoxItem.FocusVisualStyleProperty, null));

            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(System.Windows.Controls.Border), "Bd");
            bd.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(ListBoxItem.BackgroundProperty));
            bd.SetValue(System.Windows.Controls.Border.PaddingProperty, new TemplateBindingExtension(ListBoxItem.PaddingProperty));
            bd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(3));
            bd.SetValue(System.Windows.Controls.Border.SnapsToDevicePixelsProperty, true);
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            bd.AppendChild(presenter);

            ControlTemplate template = new ControlTemplate(typeof(ListBoxItem));
            template.VisualTree = bd;
            Trigger hover = new Trigger();
            hover.Property = ListBoxItem.IsMouseOverProperty;
            hover.Value = true;
            hover.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, Brush(AccentTintHex), "Bd"));
            template.Triggers.Add(hover);
            // This trigger is added after the hover trigger, so when an item is both hovered and
            // selected the later trigger wins and the selected colour shows.
            Trigger selected = new Trigger();
            selected.Property = ListBoxItem.IsSelectedProperty;
            selected.Value = true;
            selected.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, Brush(AccentSelectedHex), "Bd"));
            template.Triggers.Add(selected);
            style.Setters.Add(new Setter(ListBoxItem.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Keeps the default `ListBoxItem` template and changes only item properties, so its
        /// selection trigger sets the item's own Background and Foreground rather than a named
        /// template part.
        /// </summary>
        private Style CreateColumnItemStyle()
        {
            Style style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(ListBoxItem.PaddingProperty, new Thickness(7, 1, 6, 1)));
            style.Setters.Add(new Setter(ListBoxItem.FontSizeProperty, 12d));
            style.Setters.Add(new Setter(ListBoxItem.ForegroundProperty, InkBrush));
            style.Setters.Add(new Setter(ListBoxItem.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(ListBoxItem.BorderThicknessProperty, new Thickness(0)));

            Trigger selected = new Trigger();
            selected.Property = ListBoxItem.IsSelectedProperty;
            selected.Value = true;
            selected.Setters.Add(new Setter(ListBoxItem.BackgroundProperty, Brush(AccentSelectedHex)));
            selected.Setters.Add(new Setter(ListBoxItem.ForegroundProperty, InkBrush));
            style.Triggers.Add(selected);
            return style;
        }

        /// <summary>
        /// Parses the stored kind string and lets the factory choose between the saved port and
        /// that kind's default, so the port box starts with a usable value.
        /// </summary>
        private static int StartingPort(BrareLorSettings settings)
        {
            return LookupDataSourceFactory.ResolvePort(LookupDataSourceFactory.ParseKind(settings.DataSourceKind), settings.ConnectionPort);
        }

        /// <summary>
        /// Works like `StartingPort`, but for the charset: the factory picks between the saved
        /// charset and that kind's default.
        /// </summary>
        private static string StartingCharset(BrareLorSettings settings)
        {
            return LookupDataSourceFactory.ResolveCharset(LookupDataSourceFactory.ParseKind(settings.DataSourceKind), settings.ConnectionCharset);
        }

        private static string DefaultCharset(DataSourceKind kind)
        {
            return LookupDataSourceFactory.DefaultCharset(kind);
        }

        /// <summary>
        /// Enables each connection control only for the kinds that use it. Windows authentication
        /// is limited to SQL Server, certificate trust to SQL Server and PostgreSQL, and charset to
        /// MySQL and Firebird. For example, with PostgreSQL selected, user and password stay
        /// enabled even if the Windows auth box is still checked, because `windowsAuth` also
        /// requires SqlServer.
        /// </summary>
        private void UpdateSourceKindHints(DataSourceKind kind)
        {
            _windowsAuthBox.IsEnabled = kind == DataSourceKind.SqlServer;
            _trustCertificateBox.IsEnabled = kind == DataSourceKind.SqlServer || kind == DataSourceKind.PostgreSql;
            _charsetBox.IsEnabled = kind == DataSourceKind.MySql || kind == DataSourceKind.Firebird;
            // User and password are disabled only when SQL Server is selected and Windows
            // authentication is ticked. A null IsChecked counts as unticked.
            bool windowsAuth = kind == DataSourceKind.SqlServer && _windowsAuthBox.IsChecked == true;
            _userBox.IsEnabled = !windowsAuth;
            _passwordBox.IsEnabled = !windowsAuth;
            if (kind == DataSourceKind.SqlServer || kind == DataSourceKind.PostgreSql)
            {
                _sourceKindHint.Text = kind == DataSourceKind.SqlServer
                    ? "SQL Server: enter the server host, TCP port and database name. Choose Windows authentication or enter a database user. Tables include their schema."
                    : "PostgreSQL: enter the server host, port and database name. Tables include their schema (usually public). Connections use TLS.";
            }
            else
            {
                _sourceKindHint.Text = kind == DataSourceKind.Firebird
                    ? "Firebird: Database is the full path to the .fdb file on the server, or an alias from aliases.conf. Charset is usually UTF8, WIN1252 or NONE. Firebird 2.5 and newer are supported."
                    : "MySQL and MariaDB: Database is the schema name. Charset is usually utf8mb4.";
            }
        }

        /// <summary>
        /// Adds the pane controls built elsewhere to the section through `Detach` and fills in
        /// labels and info hints. It ends by calling `UpdatePaneSizeFields`, so only the width or
        /// the height box starts enabled, matching the current dock.
        /// </summary>
        private StackPanel BuildPanelSection()
        {
            StackPanel panel = CreateSectionStack();
            panel.Children.Add(CreateSectionTitle("Side panel"));
            panel.Children.Add(Detach(_useTaskPaneBox));

            Grid moveRow = CreateFormGrid(1);
            AddControlRow(moveRow, 0, "Selection move", WithInfo(_paneLookupTriggerBox, "Choose whether the side panel follows every selected cell, stays pinned while you work across the same row, or updates only from Lookup commands."));
            panel.Children.Add(moveRow);
            panel.Children.Add(CreateHint("Row mode lets you look up a SKU, then fill or update nearby cells on that same row without refreshing the result table."));
            panel.Children.Add(CreateSeparator());
            panel.Children.Add(CreateSectionTitle("Active cell"));
            panel.Children.Add(Detach(_highlightSelectedCellBox));
            panel.Children.Add(CreateHint("A petrol-blue outline makes the active cell easier to follow, including in recordings. Worksheet formatting stays unchanged."));
            panel.Children.Add(CreateSeparator());
            panel.Children.Add(CreateSectionTitle("Position and size"));
            Grid sizeRows = CreateFormGrid(3);
            AddControlRow(sizeRows, 0, "Dock to", WithInfo(_paneDockBox, "Top and bottom give the panel the full width of the window, which suits results with many columns."));
            AddControlRow(sizeRows, 1, "Panel width", _paneWidthBox);
            AddControlRow(sizeRows, 2, "Panel height", _paneHeightBox);
            panel.Children.Add(sizeRows);
            Button resetTablePosition = CreateButton("Reset table position", false);
            resetTablePosition.Margin = new Thickness(LabelWidth, 10, 0, 0);
            resetTablePosition.HorizontalAlignment = HorizontalAlignment.Left;
            // Sets the offset only in memory. It is written to disk when Save or Apply runs
            // `TrySave`, which also clamps it.
            resetTablePosition.Click += delegate
            {
                _settings.PaneTableLeftOffset = 0;
                BrareLorDialog.ShowInfo(this, "BrareLor", "Table position reset", "The side panel table will start from the left again.");
            };
            panel.Children.Add(resetTablePosition);
            panel.Children.Add(CreateHint("Docked left or right the panel is sized by width; docked top or bottom, by height. Either way Excel remembers the size you drag it to afterwards."));
            UpdatePaneSizeFields();
            return panel;
        }

        /// <summary>
        /// The dock text is compared case-insensitively. "Top" or "Bottom" makes the panel
        /// horizontal, so only height is editable; any other text, including Left, Right or empty,
        /// leaves only width editable. When the task pane box is not ticked, both boxes are
        /// disabled.
        /// </summary>
        private void UpdatePaneSizeFields()
        {
            string dock = ComboText(_paneDockBox);
            bool horizontal = string.Equals(dock, "Top", StringComparison.OrdinalIgnoreCase) || string.Equals(dock, "Bottom", StringComparison.OrdinalIgnoreCase);
            _paneWidthBox.IsEnabled = !horizontal && _useTaskPaneBox.IsChecked == true;
            _paneHeightBox.IsEnabled = horizontal && _useTaskPaneBox.IsChecked == true;
        }

        /// <summary>
        /// The `enabled` flag governs the trigger and dock combos only. The size boxes are
        /// recomputed from the dock and the task pane checkbox, so they can stay disabled even when
        /// `enabled` is true.
        /// </summary>
        private void SetPaneOptionsEnabled(bool enabled)
        {
            _paneLookupTriggerBox.IsEnabled = enabled;
            _paneDockBox.IsEnabled = enabled;
            UpdatePaneSizeFields();
        }

        private StackPanel BuildViewerSection()
        {
            StackPanel panel = CreateSectionStack();
            panel.Children.Add(CreateSectionTitle("Result window"));
            panel.Children.Add(Detach(_keepOnTopBox));
            panel.Children.Add(Detach(_restorePositionBox));
            panel.Children.Add(Detach(_saveColumnWidthsBox));
            panel.Children.Add(Detach(_openEmptyWindowBox));

            Button resetPosition = CreateButton("Reset viewer position", false);
            resetPosition.Margin = new Thickness(0, 12, 0, 0);
            resetPosition.HorizontalAlignment = HorizontalAlignment.Left;
            // If the restore box is being watched, unticking it raises Unchecked and marks the
            // window dirty. The viewer position itself is reset through
            // `_settings.ResetViewerPosition`.
            resetPosition.Click += delegate
            {
                _settings.ResetViewerPosition();
                _restorePositionBox.IsChecked = false;
                BrareLorDialog.ShowInfo(this, "BrareLor", "Viewer position reset", "The next lookup window will open centered on screen.");
            };
            panel.Children.Add(resetPosition);
            return panel;
        }

        private StackPanel BuildSecuritySection()
        {
            StackPanel panel = CreateSectionStack();
            panel.Children.Add(CreateSectionTitle("Protection"));
            panel.Children.Add(Detach(_readOnlyBox));
            panel.Children.Add(Detach(_protectSecretsBox));
            panel.Children.Add(Detach(_requireLicenseBox));
            // Whatever these three boxes show, `TrySave` always writes ReadOnlyMode,
            // ProtectSecrets and RequireLicenseForLookup as true.
            panel.Children.Add(CreateHint("Editing stays locked while the lookup flow is being stabilized. Later, editable columns should be explicitly whitelisted per profile."));
            return panel;
        }

        private StackPanel BuildLicenseSection()
        {
            StackPanel panel = CreateSectionStack();
            panel.Children.Add(CreateSectionTitle("Current license"));

            // The license state is read once, when the section is built. The rows show a snapshot
            // and do not track changes while the section stays open.
            BrareLor.Core.LicenseState state = new BrareLor.Core.LicenseManager(
                BrareLorSettings.SettingsDirectory,
                null,
                null,
                null,
                true).GetState();

            Grid rows = CreateFormGrid(4);
            // The text is "Licensed" only for a Valid status; otherwise it shows the state's
            // message. The colour follows IsUsable instead, so a status that is not Valid but
            // still usable shows its message in the OK brush.
            AddValueRow(
                rows,
                0,
                "Status",
                state.Status == BrareLor.Core.LicenseStatus.Valid ? "Licensed" : state.Message,
                state.IsUsable ? OkBrush : ErrorBrush,
                null);
            AddValueRow(rows, 1, "Plan", SettingsText.FormatPlan(state), InkBrush, null);
            AddValueRow(rows, 2, "Expires", SettingsText.FormatExpiry(state), InkBrush, null);
            AddValueRow(rows, 3, "Machine code", BrareLor.Core.HardwareId.Format(BrareLor.Core.HardwareId.Current), InkBrush, "Consolas");
            panel.Children.Add(rows);

            StackPanel buttons = new StackPanel();
            buttons.Orientation = Orientation.Horizontal;
            buttons.Margin = new Thickness(LabelWidth, 12, 0, 0);

            Button manage = CreateButton("Manage License", false);
            manage.MinWidth = 118;
            manage.Click += delegate
            {
                LicenseWindow window = new LicenseWindow();
                window.Owner = this;
                window.ShowDialog();
                // Runs after the modal dialog closes and shows the current navigation section
                // again, so the license rows can be rebuilt with the new state.
                ShowSection(_navigation.SelectedIndex);
            };
            buttons.Children.Add(manage);

            Button copy = CreateButton("Copy machine code", false);
            copy.MinWidth = 126;
            copy.Margin = new Thickness(8, 0, 0, 0);
            copy.Click += delegate { CopyMachineCode(); };
            buttons.Children.Add(copy);
            panel.Children.Add(buttons);
            return panel;
        }

        /// <summary>
        /// Checks the required fields and the port range before starting the test: a port of "0" or
        /// "70000" stops here with a message. The user field is required even when Windows
        /// authentication has disabled it.
        /// </summary>
        private void TestConnectionFields(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_hostBox.Text) ||
                string.IsNullOrWhiteSpace(_databaseBox.Text) ||
                string.IsNullOrWhiteSpace(_userBox.Text))
            {
                _statusText.Text = "Fill in server, database and user.";
                _statusText.Foreground = ErrorBrush;
                return;
            }

            int port;
            if (!SettingsText.TryReadInt(_portBox.Text, 1, 65535, out port))
            {
                _statusText.Text = "Port must be between 1 and 65535.";
                _statusText.Foreground = ErrorBrush;
                return;
            }

            // Starts the test without awaiting it. `RunConnectionTestAsync` catches its own
            // exceptions, so none escape to the click handler.
            _ = RunConnectionTestAsync();
        }

        /// <summary>
        /// Reads the connection from the form, or returns if `TryReadConnection` gives null. It
        /// takes a cancellation token from `StartMetadataRequest`, awaits the data source's test,
        /// and reports the message in green or red.
        /// </summary>
        private async Task RunConnectionTestAsync()
        {
            ConnectionSettings connection = TryReadConnection(false);
            if (connection == null)
            {
                return;
            }

            CancellationToken ct = StartMetadataRequest();
            SetStatus("Connecting...", MutedBrush);
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which `SetStatus` needs because
                // it touches controls.
                ConnectionTestResult result = await LookupDataSourceFactory.Create(connection).TestConnectionAsync(ct).ConfigureAwait(true);
                // If the token was cancelled while the test ran, the result is dropped so it
                // cannot overwrite a newer status.
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                SetStatus(result.Message, result.Succeeded ? OkBrush : ErrorBrush);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested exceptions so the innermost driver message is
                // shown rather than a wrapper's.
                SetStatus(ex.GetBaseException().Message, ErrorBrush);
            }
        }

        /// <summary>
        /// Closes only after a successful save. On failure `TrySave` has already moved navigation
        /// to the bad field and set the status, so the window stays open.
        /// </summary>
        private void SaveSettings(object sender, RoutedEventArgs e)
        {
            if (!TrySave())
            {
                return;
            }
            Close();
        }

        /// <summary>
        /// Creates a collapsed, single-line note trimmed to 320 pixels. It becomes visible only
        /// through `ShowEditorNote`.
        /// </summary>
        private TextBlock CreateEditorNote()
        {
            return new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
                Visibility = Visibility.Collapsed,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 320
            };
        }

        private static void ShowEditorNote(TextBlock note, string text, Brush brush)
        {
            note.Text = text;
            note.Foreground = brush;
            note.Visibility = Visibility.Visible;
        }

        private void MarkDirty()
        {
            SetUnsaved(true);
        }

        /// <summary>
        /// Keeps the flag, the unsaved marker and the Apply button in step. The null check covers
        /// calls made before the Apply button exists.
        /// </summary>
        private void SetUnsaved(bool unsaved)
        {
            _hasUnsavedChanges = unsaved;
            _unsavedMark.Visibility = unsaved ? Visibility.Visible : Visibility.Collapsed;
            if (_applyButton != null)
            {
                _applyButton.IsEnabled = unsaved;
            }
        }

        private void MarkSaved()
        {
            SetUnsaved(false);
        }

        /// <summary>
        /// Recursively subscribes to edit events on every editor below the
        /// given root. Programmatic fills guard themselves with
        /// _suspendDirtyWatch.
        /// </summary>
        private void WatchForChanges(DependencyObject root)
        {
            if (root == null)
            {
                return;
            }

            if (root is TextBox textBox)
            {
                // Removing the handler before adding it keeps exactly one subscription, so calling
                // this again over the same tree never makes one edit fire the handler twice.
                textBox.TextChanged -= OnWatchedChange;
                textBox.TextChanged += OnWatchedChange;
            }
            else if (root is CheckBox checkBox)
            {
                checkBox.Checked -= OnWatchedChange;
                checkBox.Checked += OnWatchedChange;
                checkBox.Unchecked -= OnWatchedChange;
                checkBox.Unchecked += OnWatchedChange;
            }
            else if (root is ComboBox comboBox)
            {
                comboBox.SelectionChanged -= OnWatchedChange;
                comboBox.SelectionChanged += OnWatchedChange;
            }
            else if (root is PasswordBox passwordBox)
            {
                passwordBox.PasswordChanged -= OnWatchedChange;
                passwordBox.PasswordChanged += OnWatchedChange;
            }

            // Recursion covers only elements in the visual tree at call time; controls not yet
            // loaded or templated are not reached.
            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                WatchForChanges(VisualTreeHelper.GetChild(root, i));
            }
        }

        /// <summary>
        /// One handler serves TextChanged, Checked, Unchecked, SelectionChanged and
        /// PasswordChanged. This works because each of those event args derives from
        /// RoutedEventArgs. Programmatic fills set `_suspendDirtyWatch` so they do not count as
        /// user edits.
        /// </summary>
        private void OnWatchedChange(object sender, RoutedEventArgs e)
        {
            if (_suspendDirtyWatch)
            {
                return;
            }

            MarkDirty();
        }

        /// <summary>
        /// Saves like `SaveSettings` but keeps the window open and confirms with a status line.
        /// </summary>
        private void ApplySettings(object sender, RoutedEventArgs e)
        {
            if (!TrySave())
            {
                return;
            }

            SetStatus("Saved.", OkBrush);
        }

        /// <summary>Validates and persists the window, returning true on
        /// success so Save can close and Apply can stay.</summary>
        private bool TrySave()
        {
            // All numeric and query checks finish before any value is written to `_settings`. The
            // first failure jumps navigation to the section passed to `SelectNav`: 1 for port; 2
            // for limit, timeout and query; 3 for panel size.
            int port;
            if (!SettingsText.TryReadInt(_portBox.Text, 1, 65535, out port))
            {
                SelectNav(1);
                _statusText.Text = "Port must be between 1 and 65535.";
                _statusText.Foreground = ErrorBrush;
                return false;
            }

            int limit;
            if (!SettingsText.TryReadInt(_limitBox.Text, 1, 500, out limit))
            {
                SelectNav(2);
                _statusText.Text = "Result limit must be between 1 and 500.";
                _statusText.Foreground = ErrorBrush;
                return false;
            }

            int timeout;
            if (!SettingsText.TryReadInt(_timeoutBox.Text, 1, 120, out timeout))
            {
                SelectNav(2);
                _statusText.Text = "Timeout must be between 1 and 120 seconds.";
                _statusText.Foreground = ErrorBrush;
                return false;
            }

            int paneWidth;
            // The pane bounds come from `BrareLorSettings`, so the same limits appear in the range
            // check and in the message text.
            if (!SettingsText.TryReadInt(_paneWidthBox.Text, BrareLorSettings.MinPaneWidth, BrareLorSettings.MaxPaneWidth, out paneWidth))
            {
                SelectNav(3);
                _statusText.Text = "Panel width must be between " + BrareLorSettings.MinPaneWidth + " and " + BrareLorSettings.MaxPaneWidth + " pixels.";
                _statusText.Foreground = ErrorBrush;
                return false;
            }

            int paneHeight;
            if (!SettingsText.TryReadInt(_paneHeightBox.Text, BrareLorSettings.MinPaneHeight, BrareLorSettings.MaxPaneHeight, out paneHeight))
            {
                SelectNav(3);
                _statusText.Text = "Panel height must be between " + BrareLorSettings.MinPaneHeight + " and " + BrareLorSettings.MaxPaneHeight + " pixels.";
                _statusText.Foreground = ErrorBrush;
                return false;
            }

            if (IsAdvancedMode())
            {
                string query = (_queryTextBox.Text ?? string.Empty).Trim();
                if (query.Length == 0)
                {
                    SelectNav(2);
                    SetStatus("Advanced mode needs a query.", ErrorBrush);
                    return false;
                }

                // The query is checked case-insensitively for the value parameter name. A query
                // that only filters on a constant fails here, because each lookup must bind the
                // selected cell value.
                if (!query.AsSpan().Contains(LookupQueryBuilder.ValueParameter.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    SelectNav(2);
                    SetStatus("The query must use @value where the selected cell value belongs.", ErrorBrush);
                    return false;
                }
            }

            _settings.DataSourceKind = ComboText(_sourceKindBox);
            _settings.ConnectionHost = ReadText(_hostBox);
            _settings.ConnectionPort = port;
            _settings.ConnectionDatabase = ReadText(_databaseBox);
            _settings.ConnectionUser = ReadText(_userBox);
            _settings.ConnectionPassword = _passwordBox.Password;
            _settings.ConnectionCharset = ReadText(_charsetBox);
            _settings.ConnectionWindowsAuth = _windowsAuthBox.IsChecked == true;
            _settings.ConnectionTrustCertificate = _trustCertificateBox.IsChecked == true;
            // Pulls any pending edits from the profile and connection editors into `_profiles` and
            // `_connections` before they are checked and stored.
            CaptureProfileEdits();
            CaptureConnectionEdits();
            // A profile with a table but no connection name blocks the save. The connection fields
            // above are already set on `_settings` in memory at this point, but Save has not run.
            foreach (LookupProfileEntry profile in _profiles)
            {
                if (!string.IsNullOrWhiteSpace(profile.Table) && string.IsNullOrWhiteSpace(profile.ConnectionName))
                {
                    SelectNav(2);
                    SetStatus("“" + profile.Name + "” has no connection. Open it and pick the server it reads.", ErrorBrush);
                    return false;
                }
            }
            // Profiles, the active profile and the flat lookup fields are written only after
            // `LoadProfiles` has run. Otherwise the still-empty `_profiles` would replace the
            // stored profiles.
            if (_profilesLoaded)
            {
                _settings.Profiles = _profiles;
            }

            if (_profilesLoaded)
            {
                _settings.ActiveProfile = ResolveActiveProfileName();
            }
            // An empty connection list never replaces the stored connections.
            if (_connections.Count > 0)
            {
                _settings.Connections = _connections;
            }
            if (_profilesLoaded)
            {
                WriteFallbackLookupFields(_settings.ActiveProfile, limit);
            }
            _settings.CommandTimeoutSeconds = timeout;
            _settings.ViewerKeepOnTop = _keepOnTopBox.IsChecked == true;
            _settings.ViewerRestorePosition = _restorePositionBox.IsChecked == true;
            _settings.ViewerSaveColumnWidths = _saveColumnWidthsBox.IsChecked == true;
            _settings.ViewerOpenEmptyWindow = _openEmptyWindowBox.IsChecked == true;
            _settings.ShowContextMenuItem = _showContextMenuBox.IsChecked == true;
            _settings.ShowLookupOnHomeTab = _showOnHomeTabBox.IsChecked == true;
            _settings.HomeTabLookupLabel = BrareLorSettings.NormalizeHomeTabLabel(_homeTabLabelBox.Text);
            _settings.EnableF3Shortcut = _enableF3ShortcutBox.IsChecked == true;
            _settings.HighlightSelectedCell = _highlightSelectedCellBox.IsChecked == true;
            _settings.UseTaskPane = _useTaskPaneBox.IsChecked == true;
            _settings.PaneLookupTrigger = BrareLorSettings.NormalizePaneLookupTrigger(ComboText(_paneLookupTriggerBox));
            _settings.PaneWidth = paneWidth;
            _settings.PaneHeight = paneHeight;
            // Clamps the table offset into its allowed range, whether it came from the reset
            // button or from earlier stored settings.
            _settings.PaneTableLeftOffset = FrameworkPolyfills.Clamp(_settings.PaneTableLeftOffset, 0, BrareLorSettings.MaxPaneTableLeftOffset);
            _settings.PaneDock = ComboText(_paneDockBox);
            // These three flags are always stored as true, whatever their checkboxes show.
            _settings.ReadOnlyMode = true;
            _settings.ProtectSecrets = true;
            _settings.RequireLicenseForLookup = true;
            _settings.Save();
            MarkSaved();
            return true;
        }

        private string ResolveActiveProfileName()
        {
            return LookupEditorState.ResolveActiveProfileName(_settings.ActiveProfile, _profiles);
        }

        /// <summary>
        /// Copies the active profile into the flat Lookup* settings, matching names
        /// case-insensitively, and does nothing if no profile matches. Blank display columns become
        /// "*". A profile limit of 0 or less falls back to the window's limit: for a profile Limit
        /// of 0 and a limit box of 50, LookupLimit becomes 50.
        /// </summary>
        private void WriteFallbackLookupFields(string activeName, int limit)
        {
            LookupProfileEntry matched = _profiles.Find(delegate(LookupProfileEntry entry)
            {
                return string.Equals(entry.Name, activeName, StringComparison.OrdinalIgnoreCase);
            });
            if (matched == null)
            {
                return;
            }

            _settings.LookupQueryMode = matched.QueryMode;
            _settings.LookupTable = matched.Table;
            _settings.LookupSearchColumn = matched.SearchColumn;
            _settings.LookupDisplayColumns = string.IsNullOrWhiteSpace(matched.DisplayColumns) ? "*" : matched.DisplayColumns;
            _settings.LookupQueryText = matched.QueryText;
            _settings.LookupMatchMode = matched.MatchMode;
            _settings.LookupSortColumns = matched.SortColumns;
            _settings.LookupColumnLabels = matched.ColumnLabels;
            _settings.LookupLimit = matched.Limit > 0 ? matched.Limit : limit;
        }

        private void ResetDefaults(object sender, RoutedEventArgs e)
        {
            // Only if the user confirms, a fresh `BrareLorSettings` is saved and the window
            // closes. The in-memory `_settings` is not changed, and closing skips `TrySave`.
            if (!BrareLorDialog.Confirm(this, "BrareLor", "Reset settings?", "All local BrareLor settings will return to the clean install defaults. License and trial data are not removed.", "Reset", "Cancel"))
            {
                return;
            }

            new BrareLorSettings().Save();
            Close();
        }

        private Button CreateProfileButton(string text, RoutedEventHandler onClick)
        {
            Button button = CreateButton(text, false);
            button.MinWidth = 88;
            button.Margin = new Thickness(0, 0, 0, 6);
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Clones stored profiles only while `_profiles` is empty, so calling this again does not
        /// duplicate entries and keeps unsaved edits. The list then selects the active profile by
        /// case-insensitive name, or index 0 when none matches.
        /// </summary>
        private void LoadProfiles()
        {
            if (_profiles.Count == 0)
            {
                foreach (LookupProfileEntry entry in _settings.Profiles)
                {
                    _profiles.Add(entry.Clone());
                }
            }
            // Lookups that have a table but no connection are assigned the first connection.
            if (_settings.Connections.Count > 0)
            {
                foreach (LookupProfileEntry entry in _profiles)
                {
                    if (string.IsNullOrWhiteSpace(entry.ConnectionName) && !string.IsNullOrWhiteSpace(entry.Table))
                    {
                        // The first connection in the stored list is used, so a profile saved
                        // before connections were named is tied to that first one.
                        entry.ConnectionName = _settings.Connections[0].Name;
                    }
                }
            }
            // A lookup kept only in the global lookup fields becomes the Default profile.
            if (_profiles.Count == 0 && !string.IsNullOrWhiteSpace(_settings.LookupTable))
            {
                // Null global fields fall back to "*", "Simple", "Exact" or the empty string, so
                // the new profile never holds null values.
                _profiles.Add(new LookupProfileEntry
                {
                    Name = "Default",
                    Table = _settings.LookupTable ?? string.Empty,
                    SearchColumn = _settings.LookupSearchColumn ?? string.Empty,
                    DisplayColumns = _settings.LookupDisplayColumns ?? "*",
                    QueryMode = _settings.LookupQueryMode ?? "Simple",
                    QueryText = _settings.LookupQueryText ?? string.Empty,
                    MatchMode = _settings.LookupMatchMode ?? "Exact",
                    Limit = _settings.LookupLimit
                });
            }

            RefreshProfileList();
            int activeIndex = _profiles.FindIndex(delegate(LookupProfileEntry entry)
            {
                return string.Equals(entry.Name, _settings.ActiveProfile, StringComparison.OrdinalIgnoreCase);
            });
            _profileList.SelectedIndex = activeIndex >= 0 ? activeIndex : 0;
            // Set last, after `_profiles` is complete, so `TrySave` writes profiles back only once
            // they have been fully loaded.
            _profilesLoaded = true;
        }

        /// <summary>
        /// Rebuilds the rows from `_profiles` and restores the previous selected index only if it
        /// is still in range. For example, index 3 is dropped when only three profiles remain. The
        /// rebuild is skipped while `_editor.Owner` is set.
        /// </summary>
        private void RefreshProfileList()
        {
            if (_editor.Owner != null)
            {
                return;
            }

            int selected = _profileList.SelectedIndex;
            // The clear and refill run inside `_editor.WhileFilling`, and the saved index is
            // reapplied after that call returns.
            _editor.WhileFilling(delegate
            {
                _profileList.Items.Clear();
                foreach (LookupProfileEntry profile in _profiles)
                {
                    _profileList.Items.Add(CreateProfileRow(profile));
                }
            });
            if (selected >= 0 && selected < _profiles.Count)
            {
                _profileList.SelectedIndex = selected;
            }
        }
    }
}
