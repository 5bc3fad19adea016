using System;
using System.ComponentModel;

namespace BrareLor.Viewer
{
    /// <summary>
    /// One row of the "Shown in the panel" list: a column with its heading rename, its place in
    /// the ORDER BY and whether the lookup searches it. The row template binds to it, so every
    /// change is announced.
    /// </summary>
    internal sealed class ChosenColumn : INotifyPropertyChanged
    {
        private string _label = string.Empty;
        private bool _sortDescending;
        private int _sortLevel;
        private bool _isSearchColumn;
        private bool _isEditing;

        public ChosenColumn(string name)
        {
            Name = name ?? string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; private set; }

        /// <summary>
        /// The heading the panel shows instead of the name; empty means none.
        /// </summary>
        public string Label
        {
            get { return _label; }
            set { _label = value ?? string.Empty; Changed("Label", "IsRenamed", "RowText"); }
        }

        public bool IsRenamed
        {
            get { return _label.Length > 0 && !string.Equals(_label, Name, StringComparison.Ordinal); }
        }

        public bool IsSorted
        {
            get { return _sortLevel > 0; }
        }

        public bool SortDescending
        {
            get { return _sortDescending; }
            set { _sortDescending = value; Changed("SortDescending", "SortMark"); }
        }

        /// <summary>
        /// 1-based place in the ORDER BY; 0 means unsorted.
        /// </summary>
        public int SortLevel
        {
            get { return _sortLevel; }
            set { _sortLevel = value; Changed("SortLevel", "IsSorted", "SortMark"); }
        }

        public bool IsSearchColumn
        {
            get { return _isSearchColumn; }
            set { _isSearchColumn = value; Changed("IsSearchColumn"); }
        }

        /// <summary>
        /// While the rename box is open the row shows only the name, beside the box.
        /// </summary>
        public bool IsEditing
        {
            get { return _isEditing; }
            set { _isEditing = value; Changed("IsEditing", "RowText"); }
        }

        /// <summary>
        /// The sort cell: the direction and the ORDER BY place, e.g. "▲ 1", or "sort" when unsorted.
        /// </summary>
        public string SortMark
        {
            get { return IsSorted ? (_sortDescending ? "▼ " : "▲ ") + _sortLevel : "sort"; }
        }

        /// <summary>
        /// The row heading: the name, followed by its rename when there is one.
        /// </summary>
        public string RowText
        {
            get { return IsRenamed && !_isEditing ? Name + " → " + _label : Name; }
        }

        private void Changed(params string[] names)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null) return;
            foreach (string name in names) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
