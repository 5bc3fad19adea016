using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using BrareLor.Core;
using Path = System.Windows.Shapes.Path;

namespace BrareLor.Viewer
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// The width of the form's label column; rows that have no label use it as their left
        /// margin, so they line up under the inputs.
        /// </summary>
        private const double LabelWidth = 120;

        private const string AccentTintHex = "#E8F3F7";
        private const string AccentSelectedHex = "#C9E6EF";

        // The palette of the About window and the dialogs, so every window reads as one product.
        private static readonly Brush WindowBrush = Brush("#FFFFFF");
        private static readonly Brush PanelBrush = Brush("#F7F8FA");
        private static readonly Brush InkBrush = Brush("#1F2933");
        private static readonly Brush MutedBrush = Brush("#5E6A78");
        private static readonly Brush LineBrush = Brush("#C9D3DF");
        private static readonly Brush AccentBrush = Brush("#266C87");
        private static readonly Brush OkBrush = Brush("#1B7F4B");
        private static readonly Brush ErrorBrush = Brush("#B3261E");

        private readonly BrareLorSettings _settings;
        private readonly string _openLookupNamed;
        private ConnectionEntry _editingConnection;
        private ConnectionEntry _renamingConnection;
        private bool _connectionEditorOpen;
        private bool _connectionsLoaded;
        private bool _suspendConnectionSync;
        private bool _suppressTableChange;
        private bool _suspendDirtyWatch;
        private bool _hasUnsavedChanges;
        private bool _profilesLoaded;
        private CancellationTokenSource _metadataRequest;
        private Button _applyButton;
        private TextBlock _availableCaption;
        private TextBlock _chosenCaption;
        private TextBlock _availableEmptyNote;

        /// <summary>
        /// Frozen, so one brush can be shared by every window the settings open.
        /// </summary>
        private static Brush Brush(string hex)
        {
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>A label column and a control column, with one sized-to-fit row per field.</summary>
        private static Grid CreateFormGrid(int rows)
        {
            Grid grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < rows; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            return grid;
        }

        private void AddControlRow(Grid grid, int row, string label, UIElement control)
        {
            TextBlock caption = new TextBlock
            {
                Text = label,
                Foreground = InkBrush,
                Margin = new Thickness(0, 7, 10, 7),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetRow(caption, row);
            grid.Children.Add(caption);

            // The shared controls are placed again each time a page or dialog is built, so they
            // leave their previous row first.
            UIElement hosted = control is FrameworkElement element ? Detach(element) : control;
            if (hosted is FrameworkElement placed)
            {
                placed.VerticalAlignment = VerticalAlignment.Center;
            }
            Grid.SetRow(hosted, row);
            Grid.SetColumn(hosted, 1);
            grid.Children.Add(hosted);
        }

        /// <summary>A text box that takes the full width of the control column.</summary>
        private void AddInputRow(Grid grid, int row, string label, TextBox box)
        {
            box.Width = double.NaN;
            box.HorizontalAlignment = HorizontalAlignment.Stretch;
            AddControlRow(grid, row, label, box);
        }

        private void AddValueRow(Grid grid, int row, string label, string value, Brush foreground, string fontFamily)
        {
            TextBlock text = new TextBlock
            {
                Text = value ?? string.Empty,
                Foreground = foreground,
                TextWrapping = TextWrapping.Wrap
            };
            if (fontFamily != null)
            {
                text.FontFamily = new FontFamily(fontFamily);
            }
            AddControlRow(grid, row, label, text);
        }

        /// <summary>The control followed by a small info mark that explains it on hover.</summary>
        private UIElement WithInfo(FrameworkElement control, string info)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Detach(control));
            row.Children.Add(new Border
            {
                Width = 15,
                Height = 15,
                CornerRadius = new CornerRadius(8),
                BorderBrush = MutedBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                Cursor = Cursors.Help,
                ToolTip = info,
                Child = new TextBlock
                {
                    Text = "i",
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = MutedBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            return row;
        }

        /// <summary>The control followed by its unit, such as "seconds".</summary>
        private UIElement WithSuffix(FrameworkElement control, string suffix)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Detach(control));
            row.Children.Add(new TextBlock
            {
                Text = suffix,
                Foreground = MutedBrush,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            return row;
        }

        /// <summary>
        /// A dialog button that grows with its caption: these captions run from "OK" to "Reset
        /// viewer position", and callers raise the minimum where a row should line up.
        /// </summary>
        private Button CreateButton(string text, bool primary)
        {
            Button button = DialogButton.Create(text, primary, double.NaN);
            button.MinWidth = 88;
            return button;
        }

        /// <summary>
        /// Muted, wrapping text under a field. Callers change the margin and the width cap
        /// where a hint sits differently.
        /// </summary>
        private TextBlock CreateHint(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = MutedBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 8)
            };
        }

        private UIElement CreateSectionTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = InkBrush,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 6)
            };
        }

        private StackPanel CreateSectionStack()
        {
            return new StackPanel();
        }

        private UIElement CreateSeparator()
        {
            return new Border
            {
                Height = 1,
                Background = LineBrush,
                Margin = new Thickness(0, 14, 0, 2),
                SnapsToDevicePixels = true
            };
        }

        /// <summary>
        /// The eight-tooth cog the result window draws, at row size.
        /// </summary>
        private UIElement CreateGearGlyph()
        {
            return ResultWindow.BuildCogGlyph(13);
        }

        /// <summary>
        /// Takes a shared control out of whatever holds it now, so it can be placed again: a WPF
        /// element has only one parent.
        /// </summary>
        private static T Detach<T>(T element) where T : FrameworkElement
        {
            if (element.Parent is Panel panel)
            {
                panel.Children.Remove(element);
            }
            else if (element.Parent is ContentControl host)
            {
                host.Content = null;
            }
            else if (element.Parent is Decorator decorator)
            {
                decorator.Child = null;
            }
            return element;
        }

        /// <summary>
        /// Sets the text and the standard look. The width is a default that callers change for
        /// short numbers.
        /// </summary>
        private void ConfigureTextBox(TextBox box, string text)
        {
            box.Text = text ?? string.Empty;
            ApplyInputLook(box);
        }

        private void ConfigureCheckBox(CheckBox box, string content, bool isChecked)
        {
            box.Content = content;
            box.IsChecked = isChecked;
            box.Margin = new Thickness(0, 6, 0, 4);
        }

        private void ConfigurePasswordBox(PasswordBox box)
        {
            ApplyInputLook(box);
        }

        /// <summary>The look text and password boxes share.</summary>
        private static void ApplyInputLook(Control box)
        {
            box.Width = 240d;
            box.MinWidth = 240d;
            box.HorizontalAlignment = HorizontalAlignment.Left;
            box.Padding = new Thickness(4, 3, 4, 3);
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.BorderBrush = LineBrush;
            box.Foreground = InkBrush;
        }

        private void ConfigureEditableCombo(ComboBox box, string text)
        {
            box.IsEditable = true;
            box.Text = text ?? string.Empty;
            box.Width = 260d;
            box.HorizontalAlignment = HorizontalAlignment.Left;
        }

        /// <summary>
        /// The selected value, never null. An option that carries a Tag gives its Tag, so the
        /// stored value can differ from the words shown.
        /// </summary>
        private static string ComboText(ComboBox box)
        {
            object selected = box.SelectedItem;
            if (selected is ComboBoxItem option)
            {
                return Convert.ToString(option.Tag ?? option.Content) ?? string.Empty;
            }
            return Convert.ToString(selected) ?? string.Empty;
        }

        /// <summary>The text typed into an editable combo, trimmed.</summary>
        private static string EditableText(ComboBox box)
        {
            return (box.Text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Selects the option whose text or Tag equals the value, ignoring case. With no such
        /// option the selection stays as it is.
        /// </summary>
        private static void SelectComboValue(ComboBox box, string value)
        {
            string wanted = (value ?? string.Empty).Trim();
            foreach (object item in box.Items)
            {
                ComboBoxItem option = item as ComboBoxItem;
                bool matches = option != null
                    ? string.Equals(Convert.ToString(option.Tag), wanted, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(Convert.ToString(option.Content), wanted, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(Convert.ToString(item), wanted, StringComparison.OrdinalIgnoreCase);
                if (matches)
                {
                    box.SelectedItem = item;
                    return;
                }
            }
        }

        private static bool ContainsItem(ComboBox box, string text)
        {
            return box.Items.Cast<object>().Any(item => string.Equals(Convert.ToString(item), text, StringComparison.OrdinalIgnoreCase));
        }

        private static void SelectMatchingItem(ComboBox box, string text)
        {
            SelectComboValue(box, text);
        }

        private static string ReadText(TextBox box)
        {
            return (box.Text ?? string.Empty).Trim();
        }

        /// <summary>
        /// The column name of a picker item: the available list holds names, the chosen list
        /// holds ChosenColumn rows.
        /// </summary>
        private string ItemText(object item)
        {
            return item is ChosenColumn column ? column.Name : Convert.ToString(item) ?? string.Empty;
        }

        private Style CreateScrollBarStyle()
        {
            return ExcelScrollBar.Style;
        }

        private Style CreateCheckBoxStyle()
        {
            Style style = new Style(typeof(CheckBox));
            style.Setters.Add(new Setter(Control.ForegroundProperty, InkBrush));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 0, 0)));
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            return style;
        }

        private Style CreateComboBoxStyle()
        {
            Style style = new Style(typeof(ComboBox));
            // A minimum rather than a width, so the callers that size a combo themselves keep
            // their size.
            style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 160d));
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 24d));
            style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(Control.ForegroundProperty, InkBrush));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, LineBrush));
            return style;
        }

        private Style CreateComboBoxItemStyle()
        {
            Style style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, InkBrush));
            return style;
        }

        /// <summary>
        /// The sidebar entries: the record rows' hover and selection, roomier, with the chosen
        /// page in the accent colour.
        /// </summary>
        private Style CreateNavigationItemStyle()
        {
            Style style = new Style(typeof(ListBoxItem), CreateRecordItemStyle());
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 7, 8, 7)));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 2)));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            Trigger selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.ForegroundProperty, AccentBrush));
            selected.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Triggers.Add(selected);
            return style;
        }

        private Style CreateSearchRadioStyle()
        {
            Style style = new Style(typeof(RadioButton));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            return style;
        }

        private bool IsAdvancedMode()
        {
            return string.Equals(ComboText(_queryModeBox), "Advanced", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Selects a sidebar entry; the selection change shows its page.</summary>
        private void SelectNav(int index)
        {
            _navigation.SelectedIndex = index;
        }

        /// <summary>The lookup editor's body for the chosen mode: the column picker or the SQL.</summary>
        private void ShowLookupBody()
        {
            _lookupBody.Content = IsAdvancedMode() ? BuildAdvancedBody() : BuildSimpleBody();
        }

        /// <summary>Copy a lookup's saved values into the shared editor controls.</summary>
        private void ShowProfile(LookupProfileEntry entry)
        {
            // Filling counts as no edit, so nothing is captured back onto the lookup meanwhile.
            _editor.WhileFilling(delegate
            {
                // The table text is set without starting a column load; the editor loads the
                // columns itself once the connection is known.
                _suppressTableChange = true;
                _tableBox.Text = entry.Table;
                _suppressTableChange = false;
                _storedDisplayColumns = string.IsNullOrWhiteSpace(entry.DisplayColumns) ? LookupEditorState.AllColumns : entry.DisplayColumns;
                SelectComboValue(_queryModeBox, entry.QueryMode);
                _queryTextBox.Text = entry.QueryText;
                SelectComboValue(_matchModeBox, entry.MatchMode);
                _limitBox.Text = entry.Limit.ToString(CultureInfo.InvariantCulture);
                RestoreColumnSelection();
            });
        }

        private void CaptureProfileEdits()
        {
            // Nothing is written while no lookup is being edited; TrySave calls this every time.
            LookupProfileEntry editing = _editor.Editing;
            if (editing == null)
            {
                return;
            }

            // With no column marked to search on (every column shown), the lookup keeps the
            // search column it had.
            string search = ReadSearchColumn();
            _editor.Capture(new LookupEditorValues
            {
                Table = EditableText(_tableBox),
                SearchColumn = search.Length > 0 ? search : editing.SearchColumn,
                DisplayColumns = ReadDisplayColumns(),
                SortColumns = LookupEditorState.JoinSorts(ReadSorts()),
                ColumnLabels = LookupEditorState.JoinLabels(ReadLabels()),
                ConnectionName = _profileConnectionBox.SelectedItem != null
                    ? Convert.ToString(_profileConnectionBox.SelectedItem)
                    : editing.ConnectionName,
                QueryMode = ComboText(_queryModeBox),
                QueryText = _queryTextBox.Text ?? string.Empty,
                MatchMode = ComboText(_matchModeBox),
                Limit = LookupEditorValues.ParseLimit(_limitBox.Text)
            });
        }

        private void SelectProfileRow(LookupProfileEntry profile)
        {
            int index = _profiles.IndexOf(profile);
            if (index >= 0 && index < _profileList.Items.Count) _profileList.SelectedIndex = index;
        }

        private ListBoxItem CreateProfileRow(LookupProfileEntry profile)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock name = new TextBlock
            {
                Text = profile.Name, ToolTip = profile.Name, Foreground = profile.IsUsable ? InkBrush : MutedBrush,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);
            string source = SettingsText.DescribeProfileSource(profile);
            TextBlock detail = new TextBlock
            {
                Text = source, ToolTip = source, Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 2, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detail, 0);
            Grid.SetRow(detail, 1);
            grid.Children.Add(detail);

            Border gear = new Border
            {
                Width = 24, Height = 20, Background = Brushes.Transparent, CornerRadius = new CornerRadius(3),
                Cursor = Cursors.Hand, ToolTip = "Configure this lookup",
                VerticalAlignment = VerticalAlignment.Center, Child = CreateGearGlyph()
            };
            gear.MouseEnter += delegate(object sender, MouseEventArgs args) { gear.Background = PanelBrush; };
            gear.MouseLeave += delegate(object sender, MouseEventArgs args) { gear.Background = Brushes.Transparent; };
            // Handled in the preview phase so the gear click opens the editor without the row also
            // treating it as a selection click or double-click.
            gear.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args)
            {
                args.Handled = true;
                SelectProfileRow(profile);
                OpenProfileEditor(profile);
            };
            Grid.SetColumn(gear, 1);
            Grid.SetRowSpan(gear, 2);
            grid.Children.Add(gear);

            ListBoxItem item = new ListBoxItem { Content = grid, Tag = profile };
            item.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs args)
            {
                args.Handled = true;
                OpenProfileEditor(profile);
            };
            return item;
        }

        private void OnProfileSelected(object sender, SelectionChangedEventArgs e)
        {
            // The list is refilled inside a fill; the selection changes that raises are not the
            // user picking another lookup. Picking a row only captures pending edits: the lookup
            // editor sets _editor.Editing, which Test connection reads as "a lookup is being edited".
            if (_editor.Suspended) return;
            CaptureProfileEdits();
        }

        /// <summary>The row picked in the Lookups list, which Rename, Duplicate and Delete act on.</summary>
        private LookupProfileEntry PickedProfile()
        {
            int index = _profileList.SelectedIndex;
            return index >= 0 && index < _profiles.Count ? _profiles[index] : null;
        }

        private void OnProfileConnectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Filling the list when the editor opens is not a choice.
            if (!_editor.CanCapture) return;
            CaptureProfileEdits();
            // The tables on offer are those of the connection just picked.
            _ = LoadTablesAsync();
        }

        private void OnAddProfile(object sender, RoutedEventArgs e)
        {
            CaptureProfileEdits();
            string typed = BrareLorDialog.Prompt(this, "Lookups", "New lookup", "Name the lookup. The panel's menu lists it by this name.",
                LookupProfileEntry.UniqueName("New lookup", _profiles, null), "Add");
            if (string.IsNullOrWhiteSpace(typed)) return;
            // Lookups are picked by name, so the name is made unique against the others.
            var entry = new LookupProfileEntry { Name = LookupProfileEntry.UniqueName(typed, _profiles, null) };
            _profiles.Add(entry);
            MarkDirty();
            RefreshProfileList();
            SelectProfileRow(entry);
        }

        private void OnRenameProfile(object sender, RoutedEventArgs e)
        {
            LookupProfileEntry profile = PickedProfile();
            if (profile == null) return;
            string typed = BrareLorDialog.Prompt(this, "Lookups", "Rename lookup", "The panel's menu lists the lookup by this name.", profile.Name);
            // A blank name or Cancel keeps the old name.
            if (string.IsNullOrWhiteSpace(typed)) return;
            string previous = profile.Name;
            profile.Name = LookupProfileEntry.UniqueName(typed, _profiles, profile);
            // The active lookup is remembered by name, so it follows the rename.
            if (string.Equals(_settings.ActiveProfile, previous, StringComparison.OrdinalIgnoreCase)) _settings.ActiveProfile = profile.Name;
            MarkDirty();
            RefreshProfileList();
            SelectProfileRow(profile);
        }

        private void OnDuplicateProfile(object sender, RoutedEventArgs e)
        {
            CaptureProfileEdits();
            LookupProfileEntry source = PickedProfile();
            if (source == null) return;
            LookupProfileEntry copy = source.Clone();
            copy.Name = LookupProfileEntry.UniqueName(source.Name + " copy", _profiles, null);
            _profiles.Add(copy);
            MarkDirty();
            RefreshProfileList();
            SelectProfileRow(copy);
        }

        private void OnDeleteProfile(object sender, RoutedEventArgs e)
        {
            LookupProfileEntry profile = PickedProfile();
            if (profile == null || _profiles.Count == 0) return;
            bool confirmed = BrareLorDialog.Confirm(this, "Lookups", "Delete this lookup?",
                "“" + profile.Name + "” will be removed.", "Delete", "Cancel", null);
            if (!confirmed) return;
            // The selection stays at the same position, or moves to the new last row.
            int index = _profiles.IndexOf(profile);
            _profiles.Remove(profile);
            MarkDirty();
            _editor.Editing = null;
            RefreshProfileList();
            if (_profiles.Count > 0)
                _profileList.SelectedIndex = Math.Min(index, _profiles.Count - 1);
        }

        /// <summary>
        /// Export and import of the lookups and connections as one configuration file, to move
        /// them to another computer.
        /// </summary>
        private UIElement BuildTransferSection()
        {
            StackPanel panel = CreateSectionStack();
            panel.Children.Add(CreateSeparator());
            panel.Children.Add(CreateSectionTitle("Move to another computer"));
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            Button export = CreateButton("Export...", false);
            export.MinWidth = 96;
            export.Click += delegate { ExportConfiguration(); };
            buttons.Children.Add(export);
            Button import = CreateButton("Import...", false);
            import.MinWidth = 96;
            import.Margin = new Thickness(8, 0, 0, 0);
            import.Click += delegate { ImportConfiguration(); };
            buttons.Children.Add(import);
            panel.Children.Add(buttons);
            TextBlock hint = CreateHint("Saves every lookup and connection in one " + ConfigurationBundle.Extension +
                " file. Passwords are never exported: after an import each connection asks for its password again.");
            hint.Margin = new Thickness(0, 6, 0, 2);
            panel.Children.Add(hint);
            return panel;
        }

        private void ExportConfiguration()
        {
            // The connections are read in before the first visit to their page, so none is left out.
            LoadConnections();
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Export lookups and connections",
                FileName = ConfigurationBundle.SuggestedFileName(DateTime.Now),
                DefaultExt = ConfigurationBundle.Extension,
                Filter = "BrareLor configuration (*" + ConfigurationBundle.Extension + ")|*" + ConfigurationBundle.Extension
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                File.WriteAllLines(dialog.FileName, SettingsTransfer.Export(_profiles, _connections));
                BrareLorDialog.ShowInfo(this, "BrareLor", "Exported " + SettingsText.Describe(_profiles.Count, _connections.Count),
                    "Saved to:\n\n" + dialog.FileName + "\n\nPasswords are not in the file.");
            }
            catch (Exception ex)
            {
                BrareLorDialog.ShowWarning(this, "BrareLor", "Could not export", ex.Message);
            }
        }

        private void ImportConfiguration()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Import lookups and connections",
                DefaultExt = ConfigurationBundle.Extension,
                Filter = "BrareLor configuration (*" + ConfigurationBundle.Extension + ")|*" + ConfigurationBundle.Extension
            };
            if (dialog.ShowDialog(this) != true) return;
            BundleContents contents;
            try
            {
                contents = ConfigurationBundle.Read(File.ReadAllLines(dialog.FileName));
            }
            catch (Exception ex)
            {
                BrareLorDialog.ShowWarning(this, "BrareLor", "Could not import", ex.Message);
                return;
            }
            if (!contents.IsUsable)
            {
                BrareLorDialog.ShowWarning(this, "BrareLor", "Could not import", contents.Error);
                return;
            }
            if (!BrareLorDialog.Confirm(this, "BrareLor", "Import " + SettingsText.Describe(contents.Profiles.Count, contents.Connections.Count) + "?",
                "Lookups and connections with the same name are replaced. Passwords are not in the file, so each imported connection that signs in with one opens next to have it entered.",
                "Import")) return;

            // The stored connections are read in first, or the imported ones would stand in for
            // them and the stored ones be lost on save.
            LoadConnections();
            List<ConnectionEntry> connections = SettingsTransfer.ReadConnections(contents);
            foreach (LookupProfileEntry profile in contents.Profiles.Select(LookupProfileEntry.Decode))
            {
                int at = _profiles.FindIndex(p => string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
                if (at >= 0) _profiles[at] = profile; else _profiles.Add(profile);
            }
            foreach (ConnectionEntry connection in connections)
            {
                int at = _connections.FindIndex(c => string.Equals(c.Name, connection.Name, StringComparison.OrdinalIgnoreCase));
                if (at >= 0) _connections[at] = connection; else _connections.Add(connection);
            }
            MarkDirty();
            _editor.Editing = null;
            _editingConnection = null;
            RefreshProfileList();
            RefreshConnectionList();
            // The file holds no password, so each connection that signs in with one asks for it.
            foreach (ConnectionEntry connection in connections)
            {
                if (!connection.WindowsAuthentication) OpenConnectionEditor(connection);
            }
        }

        private void CopyMachineCode()
        {
            Clipboard.SetText(HardwareId.Format(HardwareId.Current));
        }
    }
}
