/*
 * Manages two pieces of the settings window: the column picker for a lookup, and the list of named
 * database connections. The column picker holds ChosenColumn items, each carrying a sort level and
 * direction, a search-column mark and an optional label, beside a plain list of available column
 * names. Table and column names are fetched asynchronously with connection settings taken from the
 * edited lookup. Each fetch cancels the one before it through a shared CancellationTokenSource, so
 * only the newest result is applied. When columns arrive, the search column, sorts and labels are
 * read from the current items, both lists are rebuilt, and the saved state is applied to the new
 * items. The connection list works on cloned entries, and every change rebuilds all of its rows.
 */
using BrareLor.Core;
using BrareLor.Data;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrareLor.Viewer
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Refills the chosen list from the stored display columns and empties the available list,
        /// which stays empty until a table's columns are loaded.
        /// </summary>
        private void RestoreColumnSelection()
        {
            _availableColumns.Items.Clear();
            _chosenColumns.Items.Clear();
            UpdateAvailableEmptyNote();
            foreach (string column in StoredColumnNames())
                _chosenColumns.Items.Add(NewChosen(column));
            // These three run after the items are added because they only change items already in
            // the list. Each reads the edited lookup when there is one, otherwise the global
            // lookup settings.
            MarkSearchColumn(_editor.Editing != null ? _editor.Editing.SearchColumn : _settings.LookupSearchColumn);
            ApplySorts(_editor.Editing != null ? _editor.Editing.SortColumns : _settings.LookupSortColumns);
            ApplyLabels(_editor.Editing != null ? _editor.Editing.ColumnLabels : _settings.LookupColumnLabels);
            UpdateAvailableEmptyNote();
        }

        private ChosenColumn NewChosen(string name) { return new ChosenColumn(name); }

        // Double-click a chosen column to rename it. The text block sits in a
        // ListBoxItem that sits inside the ListBox, so the original source has to
        // be climbed to its container before the data item can be reached.
        private void OnChosenColumnDoubleClick(object sender, MouseButtonEventArgs args)
        {
            DependencyObject source = args.OriginalSource as DependencyObject;
            if (source == null) return;
            ListBoxItem container = FindContainer(source);
            ChosenColumn column = container == null ? null : container.DataContext as ChosenColumn;
            if (column == null) return;

            // Once a rename starts, the double-click is marked handled so it goes no further up
            // the tree.
            args.Handled = true;
            BeginHeadingEdit(container, column);
        }

        /// <summary>
        /// Takes the first TextBox found in the item's visual tree as the heading editor and does
        /// nothing when the template has none. It is seeded with the current label and fully
        /// selected, so typing replaces the whole label.
        /// </summary>
        private void BeginHeadingEdit(ListBoxItem container, ChosenColumn column)
        {
            TextBox editor = FindHeadingEditor(container);
            if (editor == null) return;
            editor.Text = column.Label;
            column.IsEditing = true;
            editor.Visibility = Visibility.Visible;
            editor.Focus();
            editor.SelectAll();
        }

        /// <summary>
        /// Enter commits the new label. Escape throws the edit away: the label is left untouched
        /// and focus goes back to the chosen list.
        /// </summary>
        private void OnHeadingEditorKey(object sender, KeyEventArgs args)
        {
            TextBox editor = sender as TextBox;
            if (editor == null) return;
            if (args.Key == Key.Return) { args.Handled = true; CommitHeadingEdit(editor); return; }
            if (args.Key == Key.Escape)
            {
                args.Handled = true;
                // The editor is collapsed before focus moves away. Moving focus raises LostFocus,
                // which only commits while the editor is visible, so Escape does not save the
                // typed text.
                editor.Visibility = Visibility.Collapsed;
                ChosenColumn column = editor.DataContext as ChosenColumn;
                if (column != null) column.IsEditing = false;
                _chosenColumns.Focus();
            }
        }

        /// <summary>
        /// Commits when focus leaves an editor that is still showing. Both the commit path and the
        /// Escape path hide the editor first, so the focus change they cause does not commit a
        /// second time.
        /// </summary>
        private void OnHeadingEditorLostFocus(object sender, RoutedEventArgs args)
        {
            TextBox editor = sender as TextBox;
            if (editor != null && editor.Visibility == Visibility.Visible) CommitHeadingEdit(editor);
        }

        private void CommitHeadingEdit(TextBox editor)
        {
            // Hiding first stops the LostFocus raised by this change from re-entering the commit.
            editor.Visibility = Visibility.Collapsed;
            ChosenColumn column = editor.DataContext as ChosenColumn;
            if (column == null) return;
            column.IsEditing = false;
            string label = LookupEditorState.CleanLabel(editor.Text);
            // An ordinal comparison means that a change in letter case alone also counts as a
            // rename and marks the settings dirty.
            if (!string.Equals(column.Label, label, StringComparison.Ordinal))
            {
                column.Label = label;
                MarkDirty();
            }
        }

        /// <summary>
        /// Climbs visual parents until it reaches a ListBoxItem, and returns null when the root is
        /// reached without finding one.
        /// </summary>
        private static ListBoxItem FindContainer(DependencyObject source)
        {
            while (source != null && !(source is ListBoxItem)) source = VisualTreeHelper.GetParent(source);
            return source as ListBoxItem;
        }

        /// <summary>
        /// Searches the children depth-first in pre-order and returns the first TextBox it meets,
        /// or null when the subtree has none.
        /// </summary>
        private static TextBox FindHeadingEditor(DependencyObject parent)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                TextBox found = child as TextBox;
                if (found != null) return found;
                found = FindHeadingEditor(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Collects a (name, label) pair for each renamed column in list order.
        /// PopulateColumnPicker uses these pairs to carry labels across a rebuild.
        /// </summary>
        private List<(string, string)> ReadLabels()
        {
            return _chosenColumns.Items.Cast<object>()
                .OfType<ChosenColumn>()
                .Where(column => column.IsRenamed)
                .Select(column => (column.Name, column.Label))
                .ToList();
        }

        /// <summary>
        /// Every column is assigned a label: either its parsed entry or an empty string. Any label
        /// a column had before therefore disappears when the stored text does not mention that
        /// column.
        /// </summary>
        private void ApplyLabels(string stored)
        {
            Dictionary<string, string> labels = LookupEditorState.ParseLabels(stored);
            foreach (object item in _chosenColumns.Items)
            {
                ChosenColumn column = item as ChosenColumn;
                if (column == null) continue;
                string label;
                column.Label = labels.TryGetValue(column.Name, out label) ? label : string.Empty;
            }
        }

        /// <summary>
        /// Runs a three-step cycle: unsorted becomes ascending at the next free level, ascending
        /// becomes descending at the same level, and descending becomes unsorted. Example: A=1,
        /// B=2, C=3 with A cleared gives A=0, and RenumberSorts then makes B=1 and C=2.
        /// </summary>
        private void CycleSort(ChosenColumn column)
        {
            if (!column.IsSorted)
            {
                column.SortDescending = false;
                column.SortLevel = NextSortLevel();
            }
            else if (!column.SortDescending)
            {
                column.SortDescending = true;
            }
            else
            {
                column.SortLevel = 0;
                column.SortDescending = false;
                RenumberSorts();
            }
            MarkDirty();
        }

        /// <summary>
        /// Returns one more than the highest level in use, or 1 when no column is sorted. Taking
        /// the maximum rather than the count avoids reusing a level even when there are gaps.
        /// </summary>
        private int NextSortLevel()
        {
            int highest = 0;
            foreach (object item in _chosenColumns.Items)
            {
                ChosenColumn column = item as ChosenColumn;
                if (column != null && column.SortLevel > highest) highest = column.SortLevel;
            }
            return highest + 1;
        }

        /// <summary>
        /// Orders the sorted columns by their current level and numbers them 1..n, so relative
        /// priority is kept and gaps close up.
        /// </summary>
        private void RenumberSorts()
        {
            List<ChosenColumn> sorted = new List<ChosenColumn>();
            foreach (object item in _chosenColumns.Items)
            {
                ChosenColumn column = item as ChosenColumn;
                if (column != null && column.IsSorted) sorted.Add(column);
            }
            sorted.Sort((left, right) => left.SortLevel.CompareTo(right.SortLevel));
            for (int i = 0; i < sorted.Count; i++) sorted[i].SortLevel = i + 1;
        }

        /// <summary>
        /// Returns (name, descending) pairs in priority order, level 1 first. This is the form
        /// PopulateColumnPicker passes to KeepSortsFor.
        /// </summary>
        private List<(string, bool)> ReadSorts()
        {
            List<ChosenColumn> sorted = new List<ChosenColumn>();
            foreach (object item in _chosenColumns.Items)
            {
                ChosenColumn column = item as ChosenColumn;
                if (column != null && column.IsSorted) sorted.Add(column);
            }
            sorted.Sort((left, right) => left.SortLevel.CompareTo(right.SortLevel));
            return sorted.Select(column => (column.Name, column.SortDescending)).ToList();
        }

        /// <summary>
        /// First clears the sort on every column so nothing stale survives. Then, for each parsed
        /// entry in order, it looks for a chosen column with that name, ignoring case. Entries with
        /// no matching column are skipped without using up a level. Example: stored entries X
        /// ascending and B descending, with no X in the list, gives B level 1 descending.
        /// </summary>
        private void ApplySorts(string stored)
        {
            foreach (object item in _chosenColumns.Items)
            {
                ChosenColumn column = item as ChosenColumn;
                if (column != null) { column.SortLevel = 0; column.SortDescending = false; }
            }
            int level = 0;
            foreach ((string, bool) sort in LookupEditorState.ParseSorts(stored))
            {
                string name = sort.Item1;
                bool descending = sort.Item2;
                foreach (object item in _chosenColumns.Items)
                {
                    ChosenColumn column = item as ChosenColumn;
                    if (column == null || !string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    column.SortDescending = descending;
                    column.SortLevel = ++level;
                    break;
                }
            }
        }

        /// <summary>
        /// Marks at most one column. It picks the first whose name matches the trimmed name,
        /// ignoring case; without a match it falls back to the first chosen column. A null name is
        /// treated as empty, and nothing is marked only when the list is empty.
        /// </summary>
        private void MarkSearchColumn(string name)
        {
            string wanted = (name ?? string.Empty).Trim();
            ChosenColumn match = null;
            foreach (object item in _chosenColumns.Items)
            {
                ChosenColumn column = item as ChosenColumn;
                if (column == null) continue;
                column.IsSearchColumn = false;
                if (match == null && string.Equals(column.Name, wanted, StringComparison.OrdinalIgnoreCase)) match = column;
            }
            if (match == null)
            {
                match = _chosenColumns.Items.Cast<object>().OfType<ChosenColumn>().FirstOrDefault();
            }
            if (match != null) match.IsSearchColumn = true;
        }

        /// <summary>
        /// Returns the name of the first marked column, or an empty string when none is marked.
        /// PopulateColumnPicker reads the empty result as "nothing chosen yet".
        /// </summary>
        private string ReadSearchColumn()
        {
            foreach (object item in _chosenColumns.Items)
            {
                ChosenColumn column = item as ChosenColumn;
                if (column != null && column.IsSearchColumn) return column.Name;
            }
            return string.Empty;
        }

        private List<string> StoredColumnNames()
        {
            return LookupEditorState.SplitColumns(_storedDisplayColumns);
        }

        /// <summary>
        /// LoadTablesAsync sets _suppressTableChange while it refills the table box, so rewriting
        /// its items and text does not start a column load. A blank table name loads nothing. The
        /// returned task is not awaited; its status and errors are reported inside
        /// LoadColumnsAsync.
        /// </summary>
        private void OnTableChanged()
        {
            if (_suppressTableChange) return;
            string table = EditableText(_tableBox);
            if (string.IsNullOrWhiteSpace(table)) return;
            LoadColumnsAsync(table);
        }

        private void LoadTablesClicked(object sender, RoutedEventArgs e)
        {
            // The task is not awaited. Exceptions thrown inside LoadTablesAsync's try block end up
            // in the status line.
            LoadTablesAsync();
        }

        /// <summary>
        /// Continues on the UI thread (ConfigureAwait(true)) because the result fills controls.
        /// Results are dropped when a newer metadata request has cancelled this token while the
        /// fetch was running.
        /// </summary>
        private async Task LoadTablesAsync()
        {
            ConnectionSettings settings = ConnectionForEditedProfile();
            if (settings == null)
            {
                SetStatus("Pick a connection for this lookup first.", ErrorBrush);
                return;
            }

            CancellationToken token = StartMetadataRequest();
            SetStatus("Reading tables and views...", MutedBrush);
            try
            {
                IReadOnlyList<TableInfo> tables = await LookupDataSourceFactory.Create(settings).GetTablesAsync(token).ConfigureAwait(true);
                if (token.IsCancellationRequested) return;
                string current = EditableText(_tableBox);
                _suppressTableChange = true;
                _tableBox.Items.Clear();
                foreach (TableInfo table in tables) _tableBox.Items.Add(table.Name);
                // If the typed table is not among the returned names, it is put back at the top so
                // the user's entry survives the refill.
                if (current.Length > 0 && !ContainsItem(_tableBox, current)) _tableBox.Items.Insert(0, current);
                _tableBox.Text = current;
                SelectMatchingItem(_tableBox, current);
                _suppressTableChange = false;
                // The status line turns red when the source reports no tables at all.
                SetStatus(SettingsText.BuildSourceLoadStatus(tables), tables.Count == 0 ? ErrorBrush : OkBrush);
                // Loading columns starts a new metadata request, which cancels and disposes this
                // method's source. Nothing in this method runs after that point.
                if (current.Length > 0) await LoadColumnsAsync(current).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                _suppressTableChange = false;
                SetStatus(exception.GetBaseException().Message, ErrorBrush);
            }
        }

        /// <summary>
        /// Also resumes on the UI thread and drops stale results by checking the token. An empty
        /// column list changes neither list, so the current choice is kept and only an error is
        /// shown.
        /// </summary>
        private async Task LoadColumnsAsync(string table)
        {
            ConnectionSettings settings = ConnectionForEditedProfile();
            if (settings == null)
            {
                SetStatus("Pick a connection for this lookup first.", ErrorBrush);
                return;
            }

            CancellationToken token = StartMetadataRequest();
            SetStatus("Reading columns in " + table + "...", MutedBrush);
            try
            {
                IReadOnlyList<ColumnInfo> columns = await LookupDataSourceFactory.Create(settings).GetColumnsAsync(table, token).ConfigureAwait(true);
                if (token.IsCancellationRequested) return;
                if (columns.Count == 0)
                {
                    SetStatus("No columns found in " + table + ".", ErrorBrush);
                    return;
                }

                // The picker is rebuilt before the status text is built, because that text counts
                // the rebuilt lists.
                PopulateColumnPicker(columns);
                SetStatus(BuildColumnLoadStatus(table, columns.Count), OkBrush);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                SetStatus(exception.GetBaseException().Message, ErrorBrush);
            }
        }

        /// <summary>
        /// Keeps, in their order, the chosen names (or the stored names when nothing is chosen)
        /// that still exist in the table, ignoring case. All other table columns go to the
        /// available list in table order. The search mark, sorts and labels live on the
        /// ChosenColumn items, so they are read before Clear throws those items away. Example:
        /// chosen A, B, C with C ascending at level 1 and B descending at level 2, loaded against a
        /// table without C, ends as A, B with B descending at level 1.
        /// </summary>
        private void PopulateColumnPicker(IReadOnlyList<ColumnInfo> columns)
        {
            List<string> available = columns.Select(column => column.Name).ToList();
            List<string> chosen = (ChosenColumnNames().Count > 0 ? ChosenColumnNames() : StoredColumnNames()).Where(name => available.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase))).ToList();
            string search = ReadSearchColumn();
            List<(string, bool)> sorts = ReadSorts();
            List<(string, string)> labels = ReadLabels();
            _chosenColumns.Items.Clear();
            foreach (string column in chosen) _chosenColumns.Items.Add(NewChosen(column));
            _availableColumns.Items.Clear();
            // Compared ignoring case, so a column that is already chosen under different casing
            // does not show up in both lists.
            foreach (string column in available) if (!chosen.Any(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase))) _availableColumns.Items.Add(column);
            // With nothing marked yet, the edited lookup's own setting is tried (the global one when
            // no lookup is edited); if that column is gone too, the first chosen column becomes the
            // search column.
            MarkSearchColumn(search.Length > 0 ? search : _editor.Editing != null ? _editor.Editing.SearchColumn : _settings.LookupSearchColumn);
            // Sorts are passed through JoinSorts and handed back to ApplySorts. Surviving columns
            // are numbered again from level 1 in their previous order.
            ApplySorts(LookupEditorState.JoinSorts(LookupEditorState.KeepSortsFor(sorts, ChosenColumnNames())));
            ApplyLabels(LookupEditorState.JoinLabels(labels));
            ApplyColumnFilter();
        }

        /// <summary>
        /// "Hidden" counts the available list and "shown" counts the chosen list. Example: 10
        /// columns with 3 chosen gives "10 columns in T; 3 shown, 7 hidden."; with every column
        /// chosen it reads "all are already shown."
        /// </summary>
        private string BuildColumnLoadStatus(string table, int loadedCount)
        {
            int hiddenCount = _availableColumns.Items.Count;
            int shownCount = _chosenColumns.Items.Count;
            if (hiddenCount == 0 && shownCount > 0)
                return loadedCount + " columns in " + table + "; all are already shown.";
            return loadedCount + " columns in " + table + "; " + shownCount + " shown, " + hiddenCount + " hidden.";
        }

        private List<string> ChosenColumnNames()
        {
            // Names come from ItemText, and items whose text is empty are skipped.
            return _chosenColumns.Items.Cast<object>().Select(ItemText).Where(name => name.Length > 0).ToList();
        }

        private string ReadDisplayColumns()
        {
            return LookupEditorState.JoinColumns(ChosenColumnNames());
        }

        /// <summary>
        /// Cancels and disposes any earlier source before creating a new one. A fetch that is still
        /// awaiting then sees its token cancelled and does not apply its result.
        /// </summary>
        private CancellationToken StartMetadataRequest()
        {
            if (_metadataRequest != null) _metadataRequest.Cancel();
            if (_metadataRequest != null) _metadataRequest.Dispose();
            _metadataRequest = new CancellationTokenSource();
            return _metadataRequest.Token;
        }

        /// <summary>
        /// Returns null unless a lookup is being edited. The connection name comes from the profile
        /// connection box when the editor has an Owner and an item is selected; otherwise it comes
        /// from the lookup's saved ConnectionName. The name is matched without regard to case
        /// against the working copies in _connections, not the saved settings. A missing or
        /// unusable entry gives null.
        /// </summary>
        private ConnectionSettings ConnectionForEditedProfile()
        {
            if (_editor.Editing == null) return null;
            string wanted = _editor.Owner != null && _profileConnectionBox.SelectedItem != null
                                ? Convert.ToString(_profileConnectionBox.SelectedItem)
                                : _editor.Editing.ConnectionName;
            if (string.IsNullOrWhiteSpace(wanted)) return null;
            ConnectionEntry entry = _connections.Find(c => string.Equals(c.Name, wanted, StringComparison.OrdinalIgnoreCase));
            if (entry == null || !entry.IsUsable) return null;
            int timeout;
            // The timeout is read within 1..120. A value of 0 is treated as unset, and 8 seconds
            // is used instead.
            SettingsText.TryReadInt(_timeoutBox.Text, 1, 120, out timeout);
            return new ConnectionSettings
            {
                Kind = LookupDataSourceFactory.ParseKind(entry.Kind), Host = entry.Host, Port = entry.Port,
                Database = entry.Database, User = entry.User, Password = entry.Password,
                WindowsAuthentication = entry.WindowsAuthentication, TrustServerCertificate = entry.TrustServerCertificate,
                Charset = entry.Charset, TimeoutSeconds = timeout == 0 ? 8 : timeout
            };
        }

        /// <summary>
        /// Builds settings from the connection page's input boxes rather than from a stored entry.
        /// Checks run in order: the edited lookup has no connection name; server, database or user
        /// is blank; the port is outside 1..65535. The first failure returns null, and quiet
        /// suppresses its status message. Unset checkboxes count as false, and a timeout of 0
        /// becomes 8 seconds.
        /// </summary>
        private ConnectionSettings TryReadConnection(bool quiet = false)
        {
            if (_editor.Editing != null && string.IsNullOrWhiteSpace(_editor.Editing.ConnectionName))
            {
                if (!quiet) SetStatus("Pick a connection for this lookup first.", ErrorBrush);
                return null;
            }
            if (string.IsNullOrWhiteSpace(_hostBox.Text) || string.IsNullOrWhiteSpace(_databaseBox.Text) || string.IsNullOrWhiteSpace(_userBox.Text))
            {
                if (!quiet) SetStatus("Fill in server, database and user on the Connections page first.", ErrorBrush);
                return null;
            }
            int port;
            if (!SettingsText.TryReadInt(_portBox.Text, 1, 65535, out port))
            {
                if (!quiet) SetStatus("Port must be between 1 and 65535.", ErrorBrush);
                return null;
            }
            int timeout;
            SettingsText.TryReadInt(_timeoutBox.Text, 1, 120, out timeout);
            return new ConnectionSettings
            {
                Kind = LookupDataSourceFactory.ParseKind(ComboText(_sourceKindBox)), Host = ReadText(_hostBox), Port = port,
                Database = ReadText(_databaseBox), User = ReadText(_userBox), Password = _passwordBox.Password,
                WindowsAuthentication = _windowsAuthBox.IsChecked.GetValueOrDefault(), TrustServerCertificate = _trustCertificateBox.IsChecked.GetValueOrDefault(),
                Charset = ReadText(_charsetBox), TimeoutSeconds = timeout == 0 ? 8 : timeout
            };
        }

        /// <summary>
        /// The list takes the star-sized column and the buttons take the auto-sized one beside it.
        /// </summary>
        private UIElement BuildConnectionManager()
        {
            Grid grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _connectionList.FontSize = 12;
            _connectionList.BorderBrush = LineBrush;
            _connectionList.BorderThickness = new Thickness(1);
            _connectionList.Background = WindowBrush;
            _connectionList.Padding = new Thickness(3);
            ScrollViewer.SetHorizontalScrollBarVisibility(_connectionList, ScrollBarVisibility.Disabled);
            _connectionList.Resources[typeof(ListBoxItem)] = CreateRecordItemStyle();
            // The handler is removed before it is added, so building the manager again does not
            // attach it twice.
            _connectionList.SelectionChanged -= OnConnectionSelected;
            _connectionList.SelectionChanged += OnConnectionSelected;
            Grid.SetColumn(_connectionList, 0);
            grid.Children.Add(Detach(_connectionList));

            StackPanel buttons = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            buttons.Children.Add(CreateProfileButton("Add", OnAddConnection));
            buttons.Children.Add(CreateProfileButton("Rename", OnRenameConnection));
            buttons.Children.Add(CreateProfileButton("Duplicate", OnDuplicateConnection));
            buttons.Children.Add(CreateProfileButton("Delete", OnDeleteConnection));
            ((Button)buttons.Children[buttons.Children.Count - 1]).Margin = new Thickness(0);
            _connectionList.MinHeight = 180;
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);
            return grid;
        }

        private void LoadConnections()
        {
            // Editing works on clones, so the stored settings stay unchanged until they are saved.
            // They are cloned the first time only, so deleting every entry is not undone.
            if (_connections.Count == 0 && !_connectionsLoaded)
                foreach (ConnectionEntry entry in _settings.Connections)
                    _connections.Add(entry.Clone());
            // When the saved settings contain no connection entries, one is built from the flat
            // connection fields. It is named after ActiveConnectionName, or "Default" when that is
            // blank. This happens only on the first load.
            if (_connections.Count == 0 && _settings.Connections.Count == 0 && !_connectionsLoaded)
            {
                _connections.Add(new ConnectionEntry
                {
                    Name = string.IsNullOrWhiteSpace(_settings.ActiveConnectionName) ? "Default" : _settings.ActiveConnectionName,
                    Kind = _settings.DataSourceKind,
                    Host = _settings.ConnectionHost,
                    Port = _settings.ConnectionPort,
                    Database = _settings.ConnectionDatabase,
                    User = _settings.ConnectionUser,
                    Password = _settings.ConnectionPassword,
                    WindowsAuthentication = _settings.ConnectionWindowsAuth,
                    TrustServerCertificate = _settings.ConnectionTrustCertificate,
                    Charset = _settings.ConnectionCharset
                });
            }
            // From here on, later loads neither clone again nor rebuild the default entry. A list
            // the user has emptied stays empty.
            _connectionsLoaded = true;
            RefreshConnectionList();
            // Selects the first row when nothing is selected, provided the list has entries.
            if (_connectionList.SelectedIndex < 0 && _connections.Count > 0) _connectionList.SelectedIndex = 0;
        }

        /// <summary>
        /// Does nothing while the connection editor is open. _suspendConnectionSync is set while
        /// rows are cleared and re-added, so handlers that check it can ignore the selection
        /// changes this causes. The previous index is restored only while it is still in range.
        /// </summary>
        private void RefreshConnectionList()
        {
            if (_connectionEditorOpen) return;
            int selected = _connectionList.SelectedIndex;
            _suspendConnectionSync = true;
            _connectionList.Items.Clear();
            foreach (ConnectionEntry entry in _connections) _connectionList.Items.Add(CreateConnectionRow(entry));
            _suspendConnectionSync = false;
            if (selected >= 0 && selected < _connections.Count) _connectionList.SelectedIndex = selected;
        }

        /// <summary>
        /// Unusable entries show a muted name and "not configured". Handlers capture the entry
        /// itself rather than its index and look the row up with IndexOf at click time, so they
        /// stay correct after rows move.
        /// </summary>
        private ListBoxItem CreateConnectionRow(ConnectionEntry entry)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock name = new TextBlock
            {
                Text = entry.Name, ToolTip = entry.Name, Foreground = entry.IsUsable ? InkBrush : MutedBrush,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);
            TextBlock detail = new TextBlock
            {
                Text = entry.IsUsable ? entry.Kind + "  ·  " + entry.Host : "not configured",
                Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 2, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = entry.IsUsable ? entry.Kind + "  ·  " + entry.Host + "  ·  " + entry.Database : "not configured"
            };
            Grid.SetColumn(detail, 0);
            Grid.SetRow(detail, 1);
            grid.Children.Add(detail);

            Border gear = new Border
            {
                Width = 24, Height = 20, Background = Brushes.Transparent, CornerRadius = new CornerRadius(3),
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Configure this connection",
                VerticalAlignment = VerticalAlignment.Center, Child = CreateGearGlyph()
            };
            gear.MouseEnter += delegate(object sender, MouseEventArgs args) { gear.Background = PanelBrush; };
            gear.MouseLeave += delegate(object sender, MouseEventArgs args) { gear.Background = Brushes.Transparent; };
            // The preview press is marked handled so it never reaches the ListBoxItem. The row is
            // therefore selected here explicitly before the editor opens.
            gear.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args)
            {
                args.Handled = true;
                int row = _connections.IndexOf(entry);
                if (row >= 0) _connectionList.SelectedIndex = row;
                OpenConnectionEditor(entry);
            };
            Grid.SetColumn(gear, 1);
            Grid.SetRowSpan(gear, 2);
            grid.Children.Add(gear);

            // An inline rename box, shown only for the entry held in _renamingConnection.
            TextBox editor = new TextBox
            {
                Text = entry.Name, FontSize = 12, Padding = new Thickness(2, 0, 2, 0),
                Margin = new Thickness(-3, 0, 0, 0), BorderBrush = AccentBrush, BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed
            };
            Grid.SetColumn(editor, 0);
            Grid.SetRowSpan(editor, 2);
            grid.Children.Add(editor);
            editor.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                // Escape clears _renamingConnection and rebuilds the rows, which brings back the
                // normal name and detail text.
                if (args.Key == Key.Return) { args.Handled = true; CommitConnectionRename(entry, editor.Text); }
                else if (args.Key == Key.Escape) { args.Handled = true; _renamingConnection = null; RefreshConnectionList(); }
            };
            // Commits on focus loss only while this entry is still the one being renamed. After
            // Escape has cleared the marker, losing focus does nothing.
            editor.LostFocus += delegate(object sender, RoutedEventArgs args)
            {
                if (ReferenceEquals(_renamingConnection, entry)) CommitConnectionRename(entry, editor.Text);
            };
            if (ReferenceEquals(_renamingConnection, entry))
            {
                name.Visibility = Visibility.Collapsed;
                detail.Visibility = Visibility.Collapsed;
                editor.Visibility = Visibility.Visible;
                // The row has only just been created and is not yet displayed. Focus and
                // select-all are therefore queued on the dispatcher rather than called directly.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate { editor.Focus(); editor.SelectAll(); }));
            }

            // Tag holds the entry. A double-click opens its editor and is marked handled.
            ListBoxItem item = new ListBoxItem { Content = grid, Tag = entry };
            item.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs args)
            {
                args.Handled = true;
                OpenConnectionEditor(entry);
            };
            return item;
        }
    }
}
