/*
 * Fills the settings window's shared controls from the saved settings, links fields that depend on
 * each other, builds the footer and the section pages, and opens a modal editor for one lookup
 * profile. ConfigureControls loads values into the control fields and attaches handlers to them,
 * and the section builders later place those same control instances into new panels. ShowSection
 * swaps the page while dirty tracking is paused, then restarts tracking once the page is loaded.
 * The profile editor keeps a copy of the entry so that Cancel can restore it, and it compares
 * encoded snapshots to decide whether anything is left to save.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

using BrareLor.Core;
using BrareLor.Data;

namespace BrareLor.Viewer
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Copies each saved setting into its control and attaches the handlers that keep dependent
        /// fields in step. Values are set before some of the handlers are attached, so the initial
        /// selection does not run those handlers. Numbers are written with the invariant culture,
        /// so the text does not change with the user's regional number format.
        /// </summary>
        private void ConfigureControls()
        {
            ConfigureNavigation();
            ConfigureCheckBox(_showContextMenuBox, "Show Lookup command in the right-click menu", _settings.ShowContextMenuItem);
            ConfigureCheckBox(_showOnHomeTabBox, "Add a Lookup button to Excel's Home tab", _settings.ShowLookupOnHomeTab);
            ConfigureTextBox(_homeTabLabelBox, _settings.HomeTabLookupLabel);
            // The label length limit comes from the settings class, so the box cannot take more
            // text than the settings allow.
            _homeTabLabelBox.MaxLength = BrareLorSettings.MaxHomeTabLabelLength;
            _homeTabLabelBox.Width = 180d;
            _homeTabLabelBox.MinWidth = 180d;
            // The label box is enabled only while the Home tab button is on, and the two handlers
            // below keep it that way as the box is ticked and unticked.
            _homeTabLabelBox.IsEnabled = _settings.ShowLookupOnHomeTab;
            _showOnHomeTabBox.Checked += (_, _) => { SetHomeTabFieldsEnabled(true); };
            _showOnHomeTabBox.Unchecked += (_, _) => { SetHomeTabFieldsEnabled(false); };
            ConfigureCheckBox(_enableF3ShortcutBox, "Look up the selected cell when F3 is pressed", _settings.EnableF3Shortcut);
            ConfigureCheckBox(_highlightSelectedCellBox, "Highlight selected cell", _settings.HighlightSelectedCell);
            ConfigureCheckBox(_useTaskPaneBox, "Show results in the Excel side panel", _settings.UseTaskPane);
            // The three trigger options are added here and the saved trigger is selected right
            // after, so the selection can match one of the added values.
            AddLookupTriggerOption("Cell", "Any cell change");
            AddLookupTriggerOption("Row", "Same row stays pinned");
            AddLookupTriggerOption("Manual", "Manual only");
            SelectComboValue(_paneLookupTriggerBox, _settings.PaneLookupTrigger);
            ConfigureTextBox(_paneWidthBox, _settings.PaneWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _paneWidthBox.Width = 70d;
            _paneWidthBox.MinWidth = 70d;
            ConfigureTextBox(_paneHeightBox, _settings.PaneHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _paneHeightBox.Width = 70d;
            _paneHeightBox.MinWidth = 70d;
            _paneDockBox.Items.Add("Right");
            _paneDockBox.Items.Add("Left");
            _paneDockBox.Items.Add("Top");
            _paneDockBox.Items.Add("Bottom");
            SelectComboValue(_paneDockBox, _settings.PaneDock);
            // Choosing a different dock side refreshes the pane size fields through
            // UpdatePaneSizeFields.
            _paneDockBox.SelectionChanged += (_, _) => { UpdatePaneSizeFields(); };
            // The trigger and width fields start enabled only when the task pane is in use, and
            // the Checked and Unchecked handlers update the pane options from then on.
            _paneLookupTriggerBox.IsEnabled = _settings.UseTaskPane;
            _paneWidthBox.IsEnabled = _settings.UseTaskPane;
            _useTaskPaneBox.Checked += (_, _) => { SetPaneOptionsEnabled(true); };
            _useTaskPaneBox.Unchecked += (_, _) => { SetPaneOptionsEnabled(false); };
            ConfigureCheckBox(_keepOnTopBox, "Keep lookup viewer above Excel", _settings.ViewerKeepOnTop);
            ConfigureCheckBox(_restorePositionBox, "Open viewer at last saved position", _settings.ViewerRestorePosition);
            _sourceKindBox.Items.Add("MySQL");
            _sourceKindBox.Items.Add("Firebird");
            _sourceKindBox.Items.Add("SQL Server");
            _sourceKindBox.Items.Add("PostgreSQL");
            // The saved engine is selected among the four names just added; the selection handler
            // for this combo is attached further down, so this first selection does not reset the
            // port or charset.
            SelectComboValue(_sourceKindBox, _settings.DataSourceKind);
            _windowsAuthBox.IsChecked = _settings.ConnectionWindowsAuth;
            _trustCertificateBox.IsChecked = _settings.ConnectionTrustCertificate;
            // The tooltip warns that this option keeps encryption but skips the check of the
            // server's identity.
            _trustCertificateBox.ToolTip = "Only for a server you trust: encrypts traffic but skips certificate identity checks.";
            // Ticking or unticking Windows authentication re-reads the engine from the combo text
            // and refreshes the hints, which can depend on both the engine and the authentication
            // choice.
            _windowsAuthBox.Checked += (_, _) => { UpdateSourceKindHints(LookupDataSourceFactory.ParseKind(ComboText(_sourceKindBox))); };
            _windowsAuthBox.Unchecked += (_, _) => { UpdateSourceKindHints(LookupDataSourceFactory.ParseKind(ComboText(_sourceKindBox))); };
            ConfigureTextBox(_connectionNameBox, _settings.ActiveConnectionName);
            ConfigureTextBox(_hostBox, _settings.ConnectionHost);
            ConfigureTextBox(_portBox, StartingPort(_settings).ToString(System.Globalization.CultureInfo.InvariantCulture));
            _portBox.Width = 80d;
            _portBox.MinWidth = 80d;
            ConfigureTextBox(_databaseBox, _settings.ConnectionDatabase);
            ConfigureTextBox(_userBox, _settings.ConnectionUser);
            // A null saved password becomes an empty box rather than leaving the password unset.
            _passwordBox.Password = _settings.ConnectionPassword ?? string.Empty;
            ConfigurePasswordBox(_passwordBox);
            ConfigureTextBox(_charsetBox, StartingCharset(_settings));
            // Changing the engine replaces the port and charset only while they are empty
            // or still hold one of the shipped defaults; the user's own values stay.
            _sourceKindBox.SelectionChanged += (_, _) =>
            {
                // Any engine change sets the shipped default port, which rarely matches the
                // server the user already trusted - so never carry that trust across.
                if (!_suspendConnectionSync && _connectionEditorOpen)
                {
                    _trustCertificateBox.IsChecked = false;
                }

                // The engine is parsed from the combo's text, not its index, so the item order
                // above does not affect the result.
                DataSourceKind kind = LookupDataSourceFactory.ParseKind(ComboText(_sourceKindBox));
                // A port counts as default when it is empty or equals either of the two literal
                // ports or the MySQL or Firebird default from the factory. Only then is it
                // replaced with the new engine's default. A port of 6000, for example, matches
                // none of these and stays.
                string port = _portBox.Text?.Trim() ?? string.Empty;
                if (port.Length == 0 || port == "1433" || port == "5432" ||
                    port == LookupDataSourceFactory.DefaultPort(DataSourceKind.MySql).ToString(System.Globalization.CultureInfo.InvariantCulture) ||
                    port == LookupDataSourceFactory.DefaultPort(DataSourceKind.Firebird).ToString(System.Globalization.CultureInfo.InvariantCulture))
                {
                    _portBox.Text = LookupDataSourceFactory.DefaultPort(kind).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                // The charset follows the same rule: an empty value, or utf8mb4 or UTF8 in any
                // letter case, is replaced with the new engine's default charset. A value such as
                // latin1 stays.
                string charset = _charsetBox.Text?.Trim() ?? string.Empty;
                if (charset.Length == 0 || charset.Equals("utf8mb4", StringComparison.OrdinalIgnoreCase) ||
                    charset.Equals("UTF8", StringComparison.OrdinalIgnoreCase))
                {
                    _charsetBox.Text = DefaultCharset(kind);
                }
                // The hints are refreshed on every engine change, even when the port and charset
                // were kept.
                UpdateSourceKindHints(kind);
            };
            _charsetBox.Width = 150d;
            _charsetBox.MinWidth = 150d;
            // A blank saved display column list is stored as a single asterisk, so there is always
            // a value.
            _storedDisplayColumns = string.IsNullOrWhiteSpace(_settings.LookupDisplayColumns)
                ? "*"
                : _settings.LookupDisplayColumns;
            _queryModeBox.Items.Add("Simple");
            _queryModeBox.Items.Add("Advanced");
            SelectComboValue(_queryModeBox, _settings.LookupQueryMode);
            // Switching between Simple and Advanced redraws the lookup body through
            // ShowLookupBody.
            _queryModeBox.SelectionChanged += (_, _) => { ShowLookupBody(); };
            // The table combo is filled with the saved table before its selection handler is
            // attached, so loading the saved value does not call OnTableChanged.
            ConfigureEditableCombo(_tableBox, _settings.LookupTable);
            ConfigureColumnFilter();
            _tableBox.SelectionChanged += (_, _) => { OnTableChanged(); };
            ConfigureColumnList();
            ConfigureTextBox(_queryTextBox, _settings.LookupQueryText);
            _queryTextBox.AcceptsReturn = true;
            _queryTextBox.TextWrapping = TextWrapping.Wrap;
            _queryTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // The query box has a fixed height and width and a left margin of LabelWidth, so it
            // lines up under the field column of the form rows.
            _queryTextBox.Height = 380d;
            _queryTextBox.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            _queryTextBox.VerticalContentAlignment = VerticalAlignment.Top;
            _queryTextBox.Margin = new Thickness(LabelWidth, 0, 0, 0);
            _queryTextBox.HorizontalAlignment = HorizontalAlignment.Left;
            _queryTextBox.Width = 510d;
            _matchModeBox.Items.Add("Exact");
            _matchModeBox.Items.Add("Contains");
            _matchModeBox.Items.Add("Starts with");
            SelectComboValue(_matchModeBox, _settings.LookupMatchMode);
            ConfigureTextBox(_limitBox, _settings.LookupLimit.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _limitBox.Width = 70d;
            _limitBox.MinWidth = 70d;
            ConfigureTextBox(_timeoutBox, _settings.CommandTimeoutSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _timeoutBox.Width = 70d;
            _timeoutBox.MinWidth = 70d;
            ConfigureCheckBox(_saveColumnWidthsBox, "Remember table column widths per lookup profile", _settings.ViewerSaveColumnWidths);
            ConfigureCheckBox(_openEmptyWindowBox, "Open viewer even when Excel sends an empty value", _settings.ViewerOpenEmptyWindow);
            ConfigureCheckBox(_readOnlyBox, "Keep all lookup profiles read-only", _settings.ReadOnlyMode);
            // The read-only, secret protection and license boxes show their saved values but are
            // disabled, so they cannot be changed in this window.
            _readOnlyBox.IsEnabled = false;
            ConfigureCheckBox(_protectSecretsBox, "Protect database passwords with Windows DPAPI", _settings.ProtectSecrets);
            _protectSecretsBox.IsEnabled = false;
            ConfigureCheckBox(_requireLicenseBox, "Require a valid trial or license before lookup", _settings.RequireLicenseForLookup);
            _requireLicenseBox.IsEnabled = false;
        }
        /// <summary>
        /// Sets up the side navigation list. The item order matters because ShowSection maps the
        /// selected index to a page: 0 is General and 6 is License.
        /// </summary>
        private void ConfigureNavigation()
        {
            _navigation.BorderThickness = new Thickness(0);
            _navigation.Background = Brushes.Transparent;
            _navigation.FocusVisualStyle = null;
            // The handler passes the raw SelectedIndex, so when nothing is selected the index is
            // -1 and ShowSection falls through to General.
            _navigation.SelectionChanged += (_, _) => { ShowSection(_navigation.SelectedIndex); };
            _navigation.Items.Add("General");
            _navigation.Items.Add("Connections");
            _navigation.Items.Add("Lookups");
            _navigation.Items.Add("Panel");
            _navigation.Items.Add("Viewer");
            _navigation.Items.Add("Security");
            _navigation.Items.Add("License");
            // The style is stored under the ListBoxItem type key, so it applies to every
            // navigation entry without being set on each one.
            _navigation.Resources[typeof(ListBoxItem)] = CreateNavigationItemStyle();
        }
        /// <summary>
        /// Builds the bottom bar. It has two columns: Reset defaults on the left in the star
        /// column, and the unsaved marker with Apply, OK and Cancel on the right in the auto
        /// column.
        /// </summary>
        private Border CreateFooter()
        {
            Border footer = new Border
            {
                Background = PanelBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 12, 22, 12)
            };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Button resetButton = CreateButton("Reset defaults", false);
            resetButton.HorizontalAlignment = HorizontalAlignment.Left;
            resetButton.Click += ResetDefaults;
            Grid.SetColumn(resetButton, 0);
            grid.Children.Add(resetButton);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The unsaved marker and Apply start hidden and disabled; other code has to reveal and
            // enable them once a change is detected.
            _unsavedMark.Text = "Unsaved changes";
            _unsavedMark.Foreground = ErrorBrush;
            _unsavedMark.FontSize = 11d;
            _unsavedMark.VerticalAlignment = VerticalAlignment.Center;
            _unsavedMark.Margin = new Thickness(0, 0, 14, 0);
            _unsavedMark.Visibility = Visibility.Collapsed;
            actions.Children.Add(Detach(_unsavedMark));
            _applyButton = CreateButton("Apply", false);
            _applyButton.Margin = new Thickness(0, 0, 8, 0);
            _applyButton.Click += ApplySettings;
            _applyButton.IsEnabled = false;
            actions.Children.Add(_applyButton);
            Button okButton = CreateButton("OK", true);
            // IsDefault lets Enter trigger SaveSettings, and IsCancel on the Cancel button lets
            // Escape close the window without saving.
            okButton.IsDefault = true;
            okButton.Margin = new Thickness(0, 0, 8, 0);
            okButton.Click += SaveSettings;
            actions.Children.Add(okButton);
            Button cancelButton = CreateButton("Cancel", false);
            cancelButton.IsCancel = true;
            cancelButton.Click += (_, _) => { Close(); };
            actions.Children.Add(cancelButton);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            footer.Child = grid;
            return footer;
        }
        /// <summary>
        /// Replaces the page content with the section for the given index. Any index other than 1
        /// to 6, including -1, shows General. Dirty tracking is paused first, so building and
        /// filling the new page is not counted as a user edit.
        /// </summary>
        private void ShowSection(int index)
        {
            _suspendDirtyWatch = true;
            // Clearing the content first removes the old page from the tree before the new one is
            // built, and the new page may reuse some of the same control instances.
            _content.Content = null;
            switch (index)
            {
                case 1:
                    SetSection("Connections", "Protected database connection settings.");
                    _content.Content = BuildConnectionsSection();
                    break;
                case 2:
                    SetSection("Lookups", "Each lookup reads one table on one connection. The panel switches between them.");
                    _content.Content = BuildLookupSection();
                    break;
                case 3:
                    SetSection("Panel", "The BrareLor side panel docked inside Excel.");
                    _content.Content = BuildPanelSection();
                    break;
                case 4:
                    SetSection("Viewer", "Window behavior and result display preferences.");
                    _content.Content = BuildViewerSection();
                    break;
                case 5:
                    SetSection("Security", "Guardrails for local secrets, licensing and future editing.");
                    _content.Content = BuildSecuritySection();
                    break;
                case 6:
                    SetSection("License", "Trial status, machine code and offline activation.");
                    _content.Content = BuildLicenseSection();
                    break;
                default:
                    SetSection("General", "General options for working with BrareLor.");
                    _content.Content = BuildGeneralSection();
                    break;
            }
            // The baseline is taken once the section is loaded into the tree, deferred.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new System.Action(delegate
                {
                    WatchForChanges(_content);
                    _suspendDirtyWatch = false;
                }));
        }
        /// <summary>
        /// Sets the page header and clears any status text left from the previous page.
        /// </summary>
        private void SetSection(string title, string subtitle)
        {
            _sectionTitle.Text = title;
            _sectionSubtitle.Text = subtitle;
            _statusText.Text = string.Empty;
        }
        /// <summary>
        /// Puts a caption and a field on one row, indented by LabelWidth to line up with the hint
        /// lines of the General page.
        /// </summary>
        private StackPanel BuildHomeTabLabelRow(string caption, TextBox field)
        {
            // A fixed-width caption so the box starts where the other fields' boxes do.
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(LabelWidth, 4, 0, 0),
                Children =
                {
                    new TextBlock { Text = caption, Width = 82d, Foreground = InkBrush, FontSize = 12d,
                                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
                    Detach(field)
                }
            };
        }
        /// <summary>
        /// Only the label box depends on the Home tab check box, so only its enabled state changes
        /// here.
        /// </summary>
        private void SetHomeTabFieldsEnabled(bool enabled)
        {
            _homeTabLabelBox.IsEnabled = enabled;
        }
        /// <summary>
        /// Puts the Excel integration controls into a new page stack, adding a hint after each
        /// option that needs one.
        /// </summary>
        private StackPanel BuildGeneralSection()
        {
            StackPanel panel = CreateSectionStack();
            panel.Children.Add(CreateSectionTitle("Excel integration"));
            panel.Children.Add(Detach(_showContextMenuBox));
            panel.Children.Add(Detach(_showOnHomeTabBox));
            panel.Children.Add(CreateHint("The button appears between Font and Alignment, so a lookup does not cost a trip to the BrareLor tab."));
            panel.Children.Add(BuildHomeTabLabelRow("Button name", _homeTabLabelBox));
            panel.Children.Add(CreateHint("The group is called Caldebex. Left empty, the button is called Lookup. This renames the Home tab only - the BrareLor tab is unchanged."));
            panel.Children.Add(Detach(_enableF3ShortcutBox));
            panel.Children.Add(CreateHint("F3 normally opens Excel's Paste Name, so the shortcut starts off. Tick it to look up the selected cell with one key."));
            panel.Children.Add(Detach(_keepOnTopBox));
            panel.Children.Add(Detach(_restorePositionBox));
            return panel;
        }
        private StackPanel BuildConnectionsSection()
        {
            StackPanel panel = CreateSectionStack();
            panel.Children.Add(CreateSectionTitle("Connections"));
            panel.Children.Add(BuildConnectionManager());
            // The connection list is loaded after the manager is added to the page.
            LoadConnections();
            TextBlock servers = CreateHint("Each connection is one server. A lookup picks the connection it runs against.");
            servers.Margin = new Thickness(0, 6, 0, 2);
            panel.Children.Add(servers);
            panel.Children.Add(CreateSeparator());
            TextBlock hint = CreateHint("Passwords are saved locally with Windows user protection. No database password is ever stored in a license key.");
            hint.Margin = new Thickness(0, 6, 0, 2);
            panel.Children.Add(hint);
            return panel;
        }
        /// <summary>
        /// Builds the Lookups page: the profile manager, a usage hint and the transfer section. The
        /// profile list is loaded right after the manager is added.
        /// </summary>
        private StackPanel BuildLookupSection()
        {
            StackPanel panel = CreateSectionStack();
            panel.Children.Add(CreateSectionTitle("Lookups"));
            panel.Children.Add(BuildProfileManager());
            LoadProfiles();
            TextBlock hint = CreateHint("Each lookup has its own table, columns and match mode. Use the gear on a row to configure it; the panel's menu switches between them.");
            hint.Margin = new Thickness(0, 6, 0, 2);
            panel.Children.Add(hint);
            panel.Children.Add(BuildTransferSection());
            return panel;
        }
        /// <summary>
        /// Opens a modal window to edit one lookup profile in place. The entry is changed directly
        /// as the user edits, and the clone taken first is the only copy Cancel can restore from.
        /// </summary>
        private void OpenProfileEditor(LookupProfileEntry entry)
        {
            LookupProfileEntry original = entry.Clone();
            // When a different entry is still marked as being edited, its pending edits are
            // captured before Editing is switched to this one, so they are kept.
            if (_editor.Editing != null && !ReferenceEquals(_editor.Editing, entry))
            {
                CaptureProfileEdits();
            }
            // Connections are reloaded so the connection combo below lists the current set.
            LoadConnections();
            _editor.Editing = entry;
            ShowProfile(entry);

            Window editor = new Window
            {
                Title = "BrareLor - " + entry.Name,
                Owner = this,
                Width = 700,
                Height = 737,
                WindowStartupLocation = OpensLookupEditor ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                Background = WindowBrush,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12d,
                Icon = AppIcon.Load(),
                ShowInTaskbar = OpensLookupEditor
            };
            ApplyChildWindowStyles(editor);

            Grid outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(24, 20, 24, 20)
            };
            StackPanel panel = CreateSectionStack();
            panel.Children.Add(CreateSectionTitle("Query shape"));
            // The connection combo is filled inside WhileFilling, so the selection changes made
            // here are kept apart from user edits.
            _editor.WhileFilling(delegate
            {
                _profileConnectionBox.Items.Clear();
                foreach (ConnectionEntry connection in _connections)
                {
                    _profileConnectionBox.Items.Add(connection.Name);
                }
                _profileConnectionBox.FontSize = 12d;
                _profileConnectionBox.Height = 24d;
                _profileConnectionBox.Width = 200d;
                _profileConnectionBox.HorizontalAlignment = HorizontalAlignment.Left;
                _profileConnectionBox.Margin = new Thickness(0, 4, 0, 4);
                _profileConnectionBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                // The connection can be changed only while the profile has no table. Once a table
                // is set, the columns depend on that connection, and the tooltip below explains
                // why it is locked.
                _profileConnectionBox.IsEnabled = string.IsNullOrWhiteSpace(entry.Table);
                _profileConnectionBox.SelectedItem = null;
                if (!string.IsNullOrWhiteSpace(entry.ConnectionName))
                {
                    foreach (object item in _profileConnectionBox.Items)
                    {
                        if (string.Equals(Convert.ToString(item), entry.ConnectionName, StringComparison.OrdinalIgnoreCase))
                        {
                            _profileConnectionBox.SelectedItem = item;
                            // This return leaves only the fill delegate. It stops at the first
                            // name that matches without regard to case, so with duplicate names
                            // the earlier one is selected.
                            return;
                        }
                    }
                }
            });
            // Removing the handler before adding it keeps exactly one subscription, even when the
            // editor is opened many times over the same combo.
            _profileConnectionBox.SelectionChanged -= OnProfileConnectionChanged;
            _profileConnectionBox.SelectionChanged += OnProfileConnectionChanged;
            Grid shape = CreateFormGrid(3);
            AddControlRow(shape, 0, "Connection", WithInfo(_profileConnectionBox,
                string.IsNullOrWhiteSpace(entry.Table)
                    ? "Which server this lookup reads. Connections are set up on the Connections page."
                    : "Fixed once a table is chosen, because the columns come from this server. If the database moves, edit the connection itself on the Connections page."));
            // The mode combo and the limit box are the shared instances set up in
            // ConfigureControls, so their values are the ones captured for this profile.
            AddControlRow(shape, 1, "Mode", WithInfo(_queryModeBox,
                "Simple builds the query from a table and the columns you pick. Advanced runs SQL you write yourself."));
            AddControlRow(shape, 2, "Result limit", WithInfo(_limitBox,
                "How many rows a lookup brings back. Between 1 and 500."));
            panel.Children.Add(shape);
            panel.Children.Add(Detach(_lookupBody));
            scroll.Content = panel;
            Grid.SetRow(scroll, 0);
            outer.Children.Add(scroll);

            Border footerEditor = new Border
            {
                Background = PanelBrush,
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 12, 24, 12)
            };
            StackPanel editorButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            bool cancelled = false;
            // The window's unsaved flag and the entry's encoded form are recorded before any edit.
            // Cancel restores the flag, and Save and Done compare against the snapshot.
            bool dirtyBefore = _hasUnsavedChanges;
            string savedState = entry.Encode();
            TextBlock editorNote = CreateEditorNote();
            editorButtons.Children.Add(editorNote);
            Button cancelButton = CreateButton("Cancel", false);
            cancelButton.MinWidth = 88d;
            cancelButton.Margin = new Thickness(0, 0, 8, 0);
            // Only the Cancel button sets this flag, so closing the window any other way keeps
            // whatever the entry holds at that moment.
            cancelButton.Click += (_, _) => { cancelled = true; editor.Close(); };
            editorButtons.Children.Add(cancelButton);
            Button saveButton = CreateButton("Save", false);
            saveButton.MinWidth = 88d;
            saveButton.Margin = new Thickness(0, 0, 8, 0);
            saveButton.Click += (_, _) =>
            {
                // Edits are first copied from the controls into the entry, and the list is
                // refreshed so the row shows any new name.
                CaptureProfileEdits();
                RefreshProfileList();
                // When the entry still encodes the same as the last saved snapshot and nothing
                // else is pending, there is nothing to write, and a note is shown instead of
                // calling TrySave.
                if (string.Equals(savedState, entry.Encode(), StringComparison.Ordinal) && !_hasUnsavedChanges)
                {
                    ShowEditorNote(editorNote, "Nothing to save.", MutedBrush);
                    return;
                }
                if (TrySave())
                {
                    // After a successful save the snapshot is taken again, so Done now sees the
                    // current state as saved and can close.
                    savedState = entry.Encode();
                    ShowEditorNote(editorNote, "Saved.", OkBrush);
                }
                else
                {
                    // If TrySave left a message in the settings window's status text, that message
                    // is shown here; otherwise a general pointer to that window is shown.
                    ShowEditorNote(editorNote, string.IsNullOrWhiteSpace(_statusText.Text) ? "Could not save - check the Settings window behind this one." : _statusText.Text, ErrorBrush);
                }
            };
            editorButtons.Children.Add(saveButton);
            Button doneButton = CreateButton("Done", true);
            doneButton.IsDefault = true;
            doneButton.Click += (_, _) =>
            {
                CaptureProfileEdits();
                // Done refuses to close while either the window has unsaved changes or the entry
                // differs from the last saved snapshot. The user must Save or Cancel.
                if (_hasUnsavedChanges || !string.Equals(savedState, entry.Encode(), StringComparison.Ordinal))
                {
                    ShowEditorNote(editorNote, "Save first, or press Cancel to discard.", ErrorBrush);
                    return;
                }
                editor.Close();
            };
            editorButtons.Children.Add(doneButton);
            footerEditor.Child = editorButtons;
            Grid.SetRow(footerEditor, 1);
            outer.Children.Add(footerEditor);
            editor.Content = outer;
            // On Cancel, every editable field is copied back from the clone and the unsaved flag
            // returns to what it was before the editor opened. On any close, the editor is
            // detached and the list is refreshed.
            editor.Closing += (_, _) =>
            {
                if (cancelled)
                {
                    entry.Name = original.Name;
                    entry.Table = original.Table;
                    entry.SearchColumn = original.SearchColumn;
                    entry.DisplayColumns = original.DisplayColumns;
                    entry.ConnectionName = original.ConnectionName;
                    entry.QueryMode = original.QueryMode;
                    entry.QueryText = original.QueryText;
                    entry.MatchMode = original.MatchMode;
                    entry.Limit = original.Limit;
                    entry.SortColumns = original.SortColumns;
                    entry.ColumnLabels = original.ColumnLabels;
                    SetUnsaved(dirtyBefore);
                }
                _editor.Detach();
                RefreshProfileList();
            };
            // The entry is attached and the body is drawn before the dialog opens. Columns are
            // loaded only when both a connection and a table are set, since both are needed to
            // read them.
            _editor.Attach(entry);
            ShowLookupBody();
            if (!string.IsNullOrWhiteSpace(entry.ConnectionName) && !string.IsNullOrWhiteSpace(entry.Table))
            {
                LoadColumnsAsync(entry.Table);
            }
            // ShowDialog blocks until the editor closes, so the Closing handler has run by the
            // time this method returns.
            editor.ShowDialog();
        }
        /// <summary>
        /// Builds the profile list with the Add, Rename, Duplicate and Delete buttons beside it.
        /// The list takes the star column and the buttons take their natural width.
        /// </summary>
        private UIElement BuildProfileManager()
        {
            Grid grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _profileList.FontSize = 12d;
            _profileList.BorderBrush = LineBrush;
            _profileList.BorderThickness = new Thickness(1);
            _profileList.Background = WindowBrush;
            _profileList.Padding = new Thickness(3);
            ScrollViewer.SetHorizontalScrollBarVisibility(_profileList, ScrollBarVisibility.Disabled);
            _profileList.Resources[typeof(ListBoxItem)] = CreateRecordItemStyle();
            // Removing the handler before adding it keeps exactly one subscription when the
            // Lookups page is built again.
            _profileList.SelectionChanged -= OnProfileSelected;
            _profileList.SelectionChanged += OnProfileSelected;
            Grid.SetColumn(_profileList, 0);
            grid.Children.Add(Detach(_profileList));

            StackPanel actions = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            actions.Children.Add(CreateProfileButton("Add", OnAddProfile));
            actions.Children.Add(CreateProfileButton("Rename", OnRenameProfile));
            actions.Children.Add(CreateProfileButton("Duplicate", OnDuplicateProfile));
            actions.Children.Add(CreateProfileButton("Delete", OnDeleteProfile));
            ((Button)actions.Children[actions.Children.Count - 1]).Margin = new Thickness(0);
            _profileList.MinHeight = 180d;
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            return grid;
        }
        /// <summary>
        /// Both the text and its colour are set together, so a message never keeps the colour of
        /// the one before it.
        /// </summary>
        private void SetStatus(string text, Brush brush)
        {
            _statusText.Text = text;
            _statusText.Foreground = brush;
        }
        /// <summary>
        /// Owned windows do not look up resources through their owner, so the same typed styles and
        /// font are set on the child window directly. The keys are types, so the styles apply to
        /// every scroll bar, check box and combo inside it.
        /// </summary>
        private void ApplyChildWindowStyles(Window window)
        {
            window.Resources[typeof(ScrollBar)] = CreateScrollBarStyle();
            window.Resources[typeof(CheckBox)] = CreateCheckBoxStyle();
            window.Resources[typeof(ComboBox)] = CreateComboBoxStyle();
            window.Resources[typeof(ComboBoxItem)] = CreateComboBoxItemStyle();
            window.FontFamily = new FontFamily("Segoe UI");
            window.FontSize = 12d;
        }
    }
}
