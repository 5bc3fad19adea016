using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BrareLor.Viewer
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// The Lookup tab: a table picker, the columns to show, and how to match.
        /// </summary>
        private StackPanel BuildSimpleBody()
        {
            StackPanel body = new StackPanel();

            // Two rows: the table picker and the match mode.
            Grid grid = CreateFormGrid(2);
            AddControlRow(grid, 0, "Table / view",
                WithInfo(_tableBox, "Pick a table or view, or type its name if you have not loaded the list yet."));
            AddControlRow(grid, 1, "Match mode",
                WithInfo(_matchModeBox, "Exact is safest. Contains is useful for codes embedded in longer values."));
            body.Children.Add(grid);

            // Refresh re-reads the metadata the two choices below draw from - the tables
            // and the columns of the one on the selected object - so a table the database
            // has grown, or one not loaded when the workbook connected, can be picked
            // without closing the window.
            StackPanel refreshRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(LabelWidth, 10, 0, 0),
            };
            // Refresh reuses the handler that loads the tables, so it re-reads everything the
            // connection read.
            Button refreshButton = CreateButton("Refresh from database", false);
            refreshButton.MinWidth = 172;
            refreshButton.Click += LoadTablesClicked;
            refreshRow.Children.Add(refreshButton);
            TextBlock refreshHint = CreateHint(
                "Tables are read when you pick a connection. Refresh again after the database " +
                "changes, or to pull the columns of a different table.");
            refreshHint.Margin = new Thickness(12, 0, 0, 0);
            refreshHint.MaxWidth = 300;
            refreshHint.VerticalAlignment = VerticalAlignment.Center;
            refreshRow.Children.Add(refreshHint);
            body.Children.Add(refreshRow);

            body.Children.Add(CreateSectionTitle("Columns to show"));
            body.Children.Add(BuildColumnPicker());

            TextBlock pickerHint = CreateHint(
                "Move the columns the panel should show to the right, in the order you want them. " +
                "Leave the right list empty to show every column.\n" +
                "Mark one column under “Search on” - that is the column the selected cell is " +
                "matched against.\n" +
                "Click a column’s mark under “Order by” to sort the results on it. The number is " +
                "its place: 1 sorts first, 2 breaks its ties.\n" +
                "Double-click a column to rename the heading the panel shows for it. Clear the " +
                "box to put the database name back.");
            pickerHint.Margin = new Thickness(0, 6, 0, 2);
            // Lifts any width cap on the hint, so this longer text wraps at the full width of the
            // tab instead.
            pickerHint.MaxWidth = double.PositiveInfinity;
            body.Children.Add(pickerHint);
            return body;
        }

        /// <summary>
        /// The available/chosen columns pick list, with a tabular caption over each
        /// list and a search and sort strip above the available list.
        /// </summary>
        private UIElement BuildColumnPicker()
        {
            Grid picker = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            picker.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            picker.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            picker.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            picker.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });
            picker.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });

            TextBlock availableCaption = CreateListCaption("Available columns");
            _availableCaption = availableCaption;
            Grid.SetColumn(availableCaption, 0);
            Grid.SetRow(availableCaption, 0);
            picker.Children.Add(availableCaption);

            // The chosen caption reserves headroom for the Order by and Search on
            // captions above its third column, so the lists, which belong together,
            // line up. The gap is NOT set by starring the reserved column: two star
            // columns share the free space in proportion to their star weight, so
            // that would keep widening the real gap between the two lists. It stays
            // `Auto` - it then costs exactly what was asked for and no more - and the
            // captions' own right margins keep a fixed distance from, and right
            // alignment with, their columns, which is what makes them tabular.
            Grid chosenCaption = new Grid();
            chosenCaption.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            chosenCaption.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            chosenCaption.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });

            TextBlock chosenTitle = CreateListCaption("Shown in the panel");
            _chosenCaption = chosenTitle;
            Grid.SetColumn(chosenTitle, 0);
            chosenCaption.Children.Add(chosenTitle);

            TextBlock sortCaption = CreateListCaption("Order by");
            // The right margins on this caption and the Search on caption line them up over the
            // order mark and the radio in each chosen row. If the row template's widths or margins
            // change, these margins need to change with them.
            sortCaption.Margin = new Thickness(0, 0, 10, 5);
            sortCaption.HorizontalAlignment = HorizontalAlignment.Right;
            sortCaption.ToolTip = "Click a row's mark to order the results by that column. The number is its place in the ORDER BY: 1 sorts first, 2 breaks its ties.";
            Grid.SetColumn(sortCaption, 1);
            chosenCaption.Children.Add(sortCaption);

            TextBlock searchCaption = CreateListCaption("Search on");
            searchCaption.Margin = new Thickness(0, 0, 2, 5);
            searchCaption.HorizontalAlignment = HorizontalAlignment.Right;
            searchCaption.ToolTip = "The cell you select in Excel is matched against this column.";
            Grid.SetColumn(searchCaption, 2);
            chosenCaption.Children.Add(searchCaption);

            Grid.SetColumn(chosenCaption, 2);
            Grid.SetRow(chosenCaption, 0);
            picker.Children.Add(chosenCaption);

            UIElement availablePane = BuildAvailablePane();
            Grid.SetColumn(availablePane, 0);
            Grid.SetRow(availablePane, 1);
            picker.Children.Add(availablePane);

            // The chosen list gets no toolbar, so its list starts at the top of its frame.
            UIElement chosenPane = BuildFramedList(_chosenColumns, null);
            Grid.SetColumn(chosenPane, 2);
            Grid.SetRow(chosenPane, 1);
            picker.Children.Add(chosenPane);

            // The transfer and reorder buttons share one column between the two lists,
            // separated from the move pair by a faint rule.
            StackPanel buttons = new StackPanel
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            buttons.Children.Add(CreateArrowButton("▶", "Show the selected columns", MoveToChosen));
            buttons.Children.Add(CreateArrowButton("◀", "Stop showing the selected columns", MoveToAvailable));
            buttons.Children.Add(new Border
            {
                Height = 1,
                Background = LineBrush,
                Margin = new Thickness(4, 14, 4, 12),
                SnapsToDevicePixels = true,
            });
            // A zero top gap, because the rule above already provides the spacing.
            buttons.Children.Add(CreateArrowButton("▲", "Move up", () => MoveChosen(-1), 0));
            buttons.Children.Add(CreateArrowButton("▼", "Move down", () => MoveChosen(1)));
            Grid.SetColumn(buttons, 1);
            Grid.SetRow(buttons, 1);
            picker.Children.Add(buttons);

            return picker;
        }

        /// <summary>
        /// The available columns: a search box and an A-Z / Z-A sort above the list, so a
        /// table of a hundred columns can be pointed at one.
        /// </summary>
        private UIElement BuildAvailablePane()
        {
            Grid toolbar = new Grid { Background = PanelBrush };
            toolbar.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });

            TextBlock searchGlyph = new TextBlock
            {
                Text = "🔍",
                FontSize = 11,
                Foreground = MutedBrush,
                Margin = new Thickness(7, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(searchGlyph, 0);
            toolbar.Children.Add(searchGlyph);

            _columnFilterBox.BorderThickness = new Thickness(0);
            _columnFilterBox.Background = Brushes.Transparent;
            _columnFilterBox.Margin = new Thickness(0);
            _columnFilterBox.Padding = new Thickness(0, 3, 0, 3);
            _columnFilterBox.VerticalContentAlignment = VerticalAlignment.Center;
            // The filter box is hosted inside the toolbar strip, so its own border and background
            // are removed; the strip and the outer frame draw the surface instead.
            TextBox filter = Detach(_columnFilterBox);
            Grid.SetColumn(filter, 1);
            toolbar.Children.Add(filter);

            StackPanel sortButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 2, 3, 2),
            };
            sortButtons.Children.Add(CreateFlatIconButton("A↓", "Sort A to Z", () => SortAvailable(ascending: true)));
            sortButtons.Children.Add(CreateFlatIconButton("Z↑", "Sort Z to A", () => SortAvailable(ascending: false)));
            Grid.SetColumn(sortButtons, 2);
            toolbar.Children.Add(sortButtons);

            // The empty note is passed in so it is layered over the available list inside the same
            // frame.
            return BuildFramedList(_availableColumns, toolbar, BuildAvailableEmptyNote());
        }

        /// <summary>
        /// The words that stand in where the available columns ran out: nothing picked
        /// yet, everything picked, or nothing match the text typed.
        /// </summary>
        private UIElement BuildAvailableEmptyNote()
        {
            TextBlock note = new TextBlock
            {
                Foreground = MutedBrush,
                FontSize = 11,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 200,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 16, 0),
                IsHitTestVisible = false,
            };
            _availableEmptyNote = note;
            // The note's text and visibility are set once here, so it is correct before the first
            // filter or move runs.
            UpdateAvailableEmptyNote();
            return note;
        }

        /// <summary>
        /// Puts a count beside both captions, so the state of the two transfer lists is
        /// readable at a glance.
        /// </summary>
        private void UpdateColumnCounts()
        {
            if (_availableCaption != null)
            {
                // This counts what the view shows after filtering, not the underlying items, so
                // the caption matches the visible rows. The raw item count is used only when there
                // is no view.
                ICollectionView view = CollectionViewSource.GetDefaultView(_availableColumns.Items);
                int count = view == null
                    ? _availableColumns.Items.Count
                    : view.Cast<object>().Count();
                _availableCaption.Text = count > 0
                    ? "Available columns (" + count.ToString(CultureInfo.InvariantCulture) + ")"
                    : "Available columns";
            }

            if (_chosenCaption != null)
            {
                // The chosen list is never filtered, so its plain item count is what is shown.
                int count = _chosenColumns.Items.Count;
                _chosenCaption.Text = count > 0
                    ? "Shown in the panel (" + count.ToString(CultureInfo.InvariantCulture) + ")"
                    : "Shown in the panel";
            }
        }

        /// <summary>
        /// Shows the available-list note only when there is nothing to pick, and words
        /// the reason: a table not read yet, every column already chosen, or a filter
        /// that matches nothing.
        /// </summary>
        private void UpdateAvailableEmptyNote()
        {
            if (_availableEmptyNote == null)
            {
                return;
            }

            ICollectionView view = CollectionViewSource.GetDefaultView(_availableColumns.Items);
            int shown = view == null
                ? _availableColumns.Items.Count
                : view.Cast<object>().Count();
            // The note appears only when the visible list is empty.
            if (shown > 0)
            {
                _availableEmptyNote.Visibility = Visibility.Collapsed;
                return;
            }

            bool filtered = !string.IsNullOrWhiteSpace(_columnFilterBox.Text);
            bool pickedAlready = _chosenColumns.Items.Count > 0;
            // The reasons are checked in order. An active filter is named first, because it can
            // hide columns even when others remain. Next comes "all picked", and last "nothing
            // loaded yet".
            _availableEmptyNote.Text = filtered
                ? "No column matches that."
                : pickedAlready ? "Every column is in the panel." : "Pick a table, then Refresh from database.";
            _availableEmptyNote.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A list boxed inside the framed surface, with an optional strip above it for
        /// its own controls: one outer frame around the whole thing, not a second one
        /// around the list.
        /// </summary>
        private UIElement BuildFramedList(ListBox list, UIElement toolbar, UIElement emptyNote = null)
        {
            list.BorderThickness = new Thickness(0);
            // NaN clears the fixed height set in ConfigureColumnList, so the list fills the star
            // row. The outer border's fixed height of 196 then sets the size of the whole frame.
            list.Height = double.NaN;

            Grid frame = new Grid();
            frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            if (toolbar != null)
            {
                Border bar = new Border
                {
                    BorderBrush = LineBrush,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = toolbar,
                };
                Grid.SetRow(bar, 0);
                frame.Children.Add(bar);
            }

            ListBox hosted = Detach(list);
            Grid.SetRow(hosted, 1);
            frame.Children.Add(hosted);

            // The note sits over the list, which it shares the remaining cell with, so
            // it stays centred in the list's own rectangle rather than under the toolbar.
            if (emptyNote != null)
            {
                Grid.SetRow(emptyNote, 1);
                // Added after the list, so it draws on top. The note is not hit-testable, so
                // clicks pass through it to the list.
                frame.Children.Add(emptyNote);
            }

            return new Border
            {
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(1),
                Background = Brush("#FFFFFF"),
                Height = 196,
                Child = frame,
            };
        }

        /// <summary>
        /// A borderless, unfilled glyph button for the strip above the available list.
        /// </summary>
        private Button CreateFlatIconButton(string glyph, string tooltip, Action action)
        {
            Button button = new Button
            {
                Content = glyph,
                Width = 26,
                Height = 18,
                FontSize = 10,
                FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI"),
                Foreground = MutedBrush,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                ToolTip = tooltip,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// The small muted caption set over a list.
        /// </summary>
        private static TextBlock CreateListCaption(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = MutedBrush,
                FontSize = 11,
                Margin = new Thickness(2, 0, 0, 5),
            };
        }

        /// <summary>
        /// A small framed arrow button in the form's greys.
        /// </summary>
        private Button CreateArrowButton(string glyph, string tooltip, Action action, double topGap = 3)
        {
            Button button = new Button
            {
                Content = glyph,
                Width = 26,
                Height = 22,
                FontSize = 10,
                FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI"),
                Foreground = InkBrush,
                Background = Brush("#FFFFFF"),
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                Margin = new Thickness(0, topGap, 0, 0),
                ToolTip = tooltip,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            button.Click += delegate { action(); };
            return button;
        }

        private void MoveToChosen()
        {
            MoveSelected(_availableColumns, _chosenColumns);
        }

        private void MoveToAvailable()
        {
            MoveSelected(_chosenColumns, _availableColumns);
        }

        /// <summary>
        /// Moves the selected columns from one list to the other and keeps them selected
        /// there, carrying the search column, the sort order and the headings across.
        /// </summary>
        private void MoveSelected(ListBox from, ListBox to)
        {
            // Nothing selected means nothing to move, and the search, sort and heading state is
            // left untouched.
            List<object> selected = from.SelectedItems.Cast<object>().ToList();
            if (selected.Count == 0)
            {
                return;
            }

            // The search column, sort order and headings are read before any item moves. Items
            // going to the chosen list are built fresh by NewChosen, and items going back become
            // plain names, so this state would otherwise be lost with the old objects.
            string searchColumn = ReadSearchColumn();
            List<(string, bool)> sorts = ReadSorts();
            List<(string, string)> labels = ReadLabels();

            List<object> moved = new List<object>();
            foreach (object item in selected)
            {
                from.Items.Remove(item);
                string name = ItemText(item);
                // The available list holds bare name strings and the chosen list holds
                // ChosenColumn items, so each moved item is rebuilt in the form its new list
                // expects.
                object added = to != _chosenColumns ? name : (object)NewChosen(name);
                to.Items.Add(added);
                moved.Add(added);
            }

            // The new list's selection is replaced by exactly the moved items, so a second click
            // on the opposite arrow sends the same columns straight back.
            to.SelectedItems.Clear();
            foreach (object item in moved)
            {
                to.SelectedItems.Add(item);
            }

            MarkSearchColumn(searchColumn);
            // KeepSortsFor drops sort entries for columns that are no longer chosen. A column
            // moved back to the available list therefore loses its place in the ORDER BY, and the
            // remaining places close up.
            ApplySorts(LookupEditorState.JoinSorts(LookupEditorState.KeepSortsFor(sorts, ChosenColumnNames())));
            ApplyLabels(LookupEditorState.JoinLabels(labels));
            // Re-filtering also refreshes the empty note and both counts, since both lists have
            // just changed size.
            ApplyColumnFilter();
        }

        /// <summary>
        /// Moves the selected columns up or down together; they keep their relative order.
        /// </summary>
        private void MoveChosen(int offset)
        {
            // Indices are ordered nearest-first in the direction of travel: ascending when moving
            // up, descending when moving down. For example, with rows 2 and 3 selected in a
            // five-row list, moving down handles 3→4 before 2→3, so neither row lands on the
            // other.
            List<int> indices = _chosenColumns.SelectedItems.Cast<object>()
                .Select(item => _chosenColumns.Items.IndexOf(item))
                .OrderBy(index => offset < 0 ? index : -index)
                .ToList();
            // With no selection there is nothing to move or scroll to; moved[0] below relies on
            // this return.
            if (indices.Count == 0)
            {
                return;
            }

            // The column nearest the edge it moves toward goes first, so a run moves as
            // one; if any of them would leave the list, nothing moves.
            foreach (int index in indices)
            {
                int target = index + offset;
                // The move is all or nothing. If the selection already touches the top or bottom,
                // the whole group stays put, so it never breaks apart or changes its relative
                // order.
                if (target < 0 || target >= _chosenColumns.Items.Count)
                {
                    return;
                }
            }

            List<object> moved = new List<object>();
            foreach (int index in indices)
            {
                object item = _chosenColumns.Items[index];
                _chosenColumns.Items.RemoveAt(index);
                _chosenColumns.Items.Insert(index + offset, item);
                moved.Add(item);
            }

            _chosenColumns.SelectedItems.Clear();
            foreach (object item in moved)
            {
                _chosenColumns.SelectedItems.Add(item);
            }

            // moved[0] is the row nearest the edge the group moves toward, so scrolling to it
            // keeps the leading row visible.
            _chosenColumns.ScrollIntoView(moved[0]);
        }

        /// <summary>
        /// The Advanced tab: the free SQL, and how to write a query the builder could not.
        /// </summary>
        private StackPanel BuildAdvancedBody()
        {
            StackPanel body = new StackPanel();

            TextBlock label = new TextBlock
            {
                Text = "SQL",
                Foreground = InkBrush,
                Margin = new Thickness(LabelWidth, 4, 0, 6),
            };
            body.Children.Add(label);
            body.Children.Add(Detach(_queryTextBox));
            body.Children.Add(CreateHint(
                "Write @value where the selected cell value belongs; it is always sent as a bound " +
                "parameter, never pasted into the text. Use this for joins, filters or an existing " +
                "view. Example: SELECT p.code, s.qty FROM products p JOIN stock s ON s.code = p.code " +
                "WHERE p.code = @value"));
            return body;
        }

        /// <summary>
        /// The available/chosen list styling shared by both lists.
        /// </summary>
        private void ConfigureColumnList()
        {
            foreach (ListBox list in new[] { _availableColumns, _chosenColumns })
            {
                list.Height = 170;
                list.BorderBrush = LineBrush;
                list.BorderThickness = new Thickness(1);
                // Extended selection allows Shift and Ctrl multi-select, which MoveSelected and
                // MoveChosen both act on as a group.
                list.SelectionMode = SelectionMode.Extended;
                list.ItemContainerStyle = CreateColumnItemStyle();
                // A stretch lets the rows reach the list's right edge, so the search
                // radio and the order mark line up under the captions above them
                // instead of sitting beside their own text.
                list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            }

            _chosenColumns.ItemTemplate = CreateChosenColumnTemplate();

            _availableColumns.MouseDoubleClick += delegate { MoveToChosen(); };
            _chosenColumns.MouseDoubleClick += OnChosenColumnDoubleClick;
            // The saved selection is restored only after the item style and template are in place.
            RestoreColumnSelection();
        }

        /// <summary>
        /// The search box above the available columns, which narrows what shows there.
        /// </summary>
        private void ConfigureColumnFilter()
        {
            // The filter starts empty, so the view begins unfiltered.
            ConfigureTextBox(_columnFilterBox, string.Empty);
            _columnFilterBox.Width = double.NaN;
            _columnFilterBox.MinWidth = 0;
            _columnFilterBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            _columnFilterBox.Margin = new Thickness(0, 0, 0, 4);
            _columnFilterBox.ToolTip = "Type to narrow the list";
            _columnFilterBox.TextChanged += delegate { ApplyColumnFilter(); };
        }

        /// <summary>
        /// Narrows the available columns to those containing the text typed above,
        /// case-insensitively, by filtering the view rather than rebuilding the list.
        /// </summary>
        private void ApplyColumnFilter()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(_availableColumns.Items);
            if (view == null)
            {
                return;
            }

            // Surrounding spaces are trimmed, so a filter made only of whitespace clears the
            // filter rather than matching names that contain spaces.
            string needle = (_columnFilterBox.Text ?? string.Empty).Trim();
            // A null Filter removes filtering entirely rather than applying a predicate that
            // passes everything.
            view.Filter = needle.Length == 0
                ? (Predicate<object>)null
                : item => (Convert.ToString(item) ?? string.Empty).IndexOf(needle,
                    StringComparison.OrdinalIgnoreCase) >= 0;
            UpdateAvailableEmptyNote();
            UpdateColumnCounts();
        }

        /// <summary>
        /// Sorts the available columns A to Z or Z to A, then applies the filter again so
        /// the view, the note and the count agree.
        /// </summary>
        private void SortAvailable(bool ascending)
        {
            // Items are rebuilt as strings in the new order; the view's filter is then applied
            // again to the rebuilt list.
            List<string> sorted = _availableColumns.Items.Cast<object>()
                .Select(item => Convert.ToString(item) ?? string.Empty)
                .ToList();
            // The comparison is ordinal and case-insensitive, so the order does not depend on the
            // user's culture. For example, "id" and "ID" compare as equal and keep no defined
            // order between them.
            sorted.Sort((left, right) => ascending
                ? string.Compare(left, right, StringComparison.OrdinalIgnoreCase)
                : string.Compare(right, left, StringComparison.OrdinalIgnoreCase));

            // The list is cleared and refilled rather than sorted through the view, so the new
            // order is the stored order.
            _availableColumns.Items.Clear();
            foreach (string column in sorted)
            {
                _availableColumns.Items.Add(column);
            }

            ApplyColumnFilter();
        }

        /// <summary>
        /// Renders a chosen column as its heading, an inline-rename box, the order mark
        /// and the search radio.
        /// </summary>
        private DataTemplate CreateChosenColumnTemplate()
        {
            // Built from plain elements rather than parsed XAML, so the template needs
            // no XML namespace handling.
            FrameworkElementFactory row = new FrameworkElementFactory(typeof(DockPanel));
            // Right-docked children are laid out in the order they are added. The radio therefore
            // takes the rightmost slot, the sort cell sits left of it, and the heading fills
            // whatever space remains.
            row.SetValue(DockPanel.LastChildFillProperty, true);

            FrameworkElementFactory radio = new FrameworkElementFactory(typeof(RadioButton));
            radio.SetValue(DockPanel.DockProperty, Dock.Right);
            // Every row shares one group name, so checking one row's radio unchecks the others and
            // at most one column is the search column.
            radio.SetValue(RadioButton.GroupNameProperty, "BrareLorSearchColumn");
            radio.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 4, 0));
            radio.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            radio.SetValue(FrameworkElement.StyleProperty, CreateSearchRadioStyle());
            radio.SetValue(FrameworkElement.ToolTipProperty, "Match the Excel value against this column");
            // Two-way binding with PropertyChanged writes the check back to the item as soon as it
            // is clicked, not when focus leaves.
            radio.SetBinding(ToggleButton.IsCheckedProperty,
                new Binding("IsSearchColumn") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            row.AppendChild(radio);

            FrameworkElementFactory sortCell = new FrameworkElementFactory(typeof(Border));
            sortCell.SetValue(DockPanel.DockProperty, Dock.Right);
            sortCell.SetValue(FrameworkElement.WidthProperty, 54d);
            sortCell.SetValue(FrameworkElement.HeightProperty, 18d);
            sortCell.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 6, 0));
            sortCell.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // A transparent background, rather than none, makes the whole cell hit-testable, so a
            // click beside the mark still reaches the handler.
            sortCell.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            sortCell.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            sortCell.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            sortCell.SetValue(FrameworkElement.ToolTipProperty,
                "Click to order the results by this column: ascending, then descending, then off. " +
                "The number is its place in the ORDER BY.");
            sortCell.AddHandler(UIElement.MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(OnSortCellClicked));

            FrameworkElementFactory sortMark = new FrameworkElementFactory(typeof(TextBlock));
            sortMark.SetBinding(TextBlock.TextProperty, new Binding("SortMark"));
            sortMark.SetValue(TextBlock.FontSizeProperty, 10.5);
            sortMark.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            sortMark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            sortMark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            sortMark.SetBinding(TextBlock.ForegroundProperty, new Binding("IsSorted")
            {
                Converter = new BoolToBrushConverter(AccentBrush, MutedBrush),
            });
            sortMark.SetBinding(TextBlock.FontWeightProperty, new Binding("IsSorted")
            {
                Converter = new BoolToWeightConverter(),
            });
            sortCell.AppendChild(sortMark);

            row.AppendChild(sortCell);

            FrameworkElementFactory text = new FrameworkElementFactory(typeof(DockPanel));
            // Left-docked children with no fill keep the rename box right next to the heading
            // instead of stretched across the row.
            text.SetValue(DockPanel.LastChildFillProperty, false);

            FrameworkElementFactory label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetValue(DockPanel.DockProperty, Dock.Left);
            label.SetBinding(TextBlock.TextProperty, new Binding("RowText"));
            label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // A long name is cut short with an ellipsis rather than crowding the row.
            label.SetValue(FrameworkElement.MaxWidthProperty, 168d);
            label.SetBinding(FrameworkElement.ToolTipProperty,
                new Binding("Name") { Converter = new ColumnTipConverter() });
            text.AppendChild(label);

            // The inline-rename box: hidden until the user double-clicks a column.
            FrameworkElementFactory editor = new FrameworkElementFactory(typeof(TextBox));
            editor.SetValue(FrameworkElement.NameProperty, "HeadingEditor");
            editor.SetValue(Control.FontSizeProperty, 12d);
            editor.SetValue(Control.PaddingProperty, new Thickness(3, 0, 3, 0));
            editor.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 1, 4, 1));
            editor.SetValue(Control.BorderBrushProperty, AccentBrush);
            editor.SetValue(Control.BorderThicknessProperty, new Thickness(1));
            editor.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            editor.SetValue(DockPanel.DockProperty, Dock.Left);
            editor.SetValue(FrameworkElement.WidthProperty, 110d);
            // Headings typed here are capped at 24 characters.
            editor.SetValue(TextBox.MaxLengthProperty, 24);
            // Collapsed rather than hidden, so the box takes no space in the row until it is
            // shown.
            editor.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            editor.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnHeadingEditorKey));
            editor.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(OnHeadingEditorLostFocus));
            text.AppendChild(editor);

            row.AppendChild(text);

            return new DataTemplate { VisualTree = row };
        }

        /// <summary>
        /// Toggles the sort for the clicked row and marks the click handled, so the list
        /// does not also treat it as a selection change.
        /// </summary>
        private void OnSortCellClicked(object sender, MouseButtonEventArgs args)
        {
            // Only a click whose row is bound to a ChosenColumn changes the sort. Any other click
            // is left unhandled and reaches the list as usual.
            if (sender is FrameworkElement cell && cell.DataContext is ChosenColumn column)
            {
                // The click is marked handled before the sort changes, so the list does not treat
                // it as a selection change.
                args.Handled = true;
                CycleSort(column);
            }
        }
    }
}
