// Stands in for a running Excel: one workbook with one worksheet of cells holding Value2, one
// window, the active cell (which is the selection) and the application events a user's actions
// raise. Select, CloseWorkbook and ActivateWindow are what a host calls in place of the user.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace OfficeStandIn
{
    public sealed partial class ExcelApplication : Application
    {
        private readonly ExcelWorkbook _workbook = new ExcelWorkbook("Book1");
        private readonly ExcelWorksheet _sheet;
        private readonly List<Window> _windows = new List<Window>();
        private readonly CommandBarList _commandBars = new CommandBarList("Cell", "List Range Popup");
        private Range _activeCell;

        public ExcelApplication()
        {
            _sheet = new ExcelWorksheet("Sheet1", _workbook);
            _windows.Add(new ExcelWindow(1));
            _activeCell = Cell(1, 1);
            Selection = _activeCell;
        }

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;

        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        public event AppEvents_WindowActivateEventHandler WindowActivate;

        /// <summary>Like Excel, there is no active cell once the last workbook window is closed.</summary>
        public Range ActiveCell
        {
            get { return _windows.Count == 0 ? null : _activeCell; }
        }

        public object Selection { get; private set; }

        public Window ActiveWindow
        {
            get { return _windows.Count == 0 ? null : _windows[0]; }
        }

        public Microsoft.Office.Core.CommandBars CommandBars
        {
            get { return _commandBars; }
        }

        /// <summary>Zero: the stand-in has no native top-level window to own dialogs.</summary>
        public int Hwnd
        {
            get { return 0; }
        }

        public bool Ready
        {
            get { return true; }
        }

        public Windows Windows
        {
            get { return new ExcelWindows(_windows); }
        }

        public Range Cell(int row, int column)
        {
            return new ExcelRange(_sheet, row, column);
        }

        public void Select(int row, int column)
        {
            _activeCell = Cell(row, column);
            Selection = _activeCell;
            SheetSelectionChange?.Invoke(_sheet, _activeCell);
        }

        /// <summary>Asks the handlers, then closes the workbook's window unless one cancelled.</summary>
        public bool CloseWorkbook()
        {
            bool cancel = false;
            WorkbookBeforeClose?.Invoke(_workbook, ref cancel);
            if (!cancel)
            {
                _windows.Clear();
            }

            return cancel;
        }

        public void ActivateWindow()
        {
            WindowActivate?.Invoke(_workbook, ActiveWindow);
        }
    }

    public sealed partial class ExcelWorkbook : Workbook
    {
        public ExcelWorkbook(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>Empty until saved, as for a new Excel workbook.</summary>
        public string FullName
        {
            get { return string.Empty; }
        }
    }

    public sealed partial class ExcelWorksheet : Worksheet
    {
        private readonly Dictionary<long, object> _values = new Dictionary<long, object>();

        public ExcelWorksheet(string name, Workbook parent)
        {
            Name = name;
            Parent = parent;
        }

        public string Name { get; }

        public object Parent { get; }

        internal object GetValue(int row, int column)
        {
            object value;
            return _values.TryGetValue(Key(row, column), out value) ? value : null;
        }

        internal void SetValue(int row, int column, object value)
        {
            if (value == null)
            {
                _values.Remove(Key(row, column));
            }
            else
            {
                _values[Key(row, column)] = value;
            }
        }

        private static long Key(int row, int column)
        {
            return ((long)row << 32) | (uint)column;
        }
    }

    /// <summary>
    /// A cell, or a block of rows x columns cells, of a worksheet; the values live in the
    /// worksheet. Value2 is the top-left cell's: the add-in reads and writes single cells only.
    /// </summary>
    public sealed partial class ExcelRange : Range
    {
        private readonly ExcelWorksheet _sheet;
        private readonly int _rows;
        private readonly int _columns;

        public ExcelRange(ExcelWorksheet sheet, int row, int column, int rows = 1, int columns = 1)
        {
            if (row < 1 || column < 1)
            {
                throw new ArgumentOutOfRangeException(row < 1 ? "row" : "column", "Rows and columns start at 1.");
            }

            _sheet = sheet;
            Row = row;
            Column = column;
            _rows = rows;
            _columns = columns;
        }

        public Range Cells
        {
            get { return this; }
        }

        /// <summary>Relative to this cell, 1-based, as Range.Cells[row, column] in Excel.</summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get { return new ExcelRange(_sheet, Row + Convert.ToInt32(RowIndex) - 1, Column + Convert.ToInt32(ColumnIndex) - 1); }
        }

        public int Count
        {
            get { return _rows * _columns; }
        }

        public object Value2
        {
            get { return _sheet.GetValue(Row, Column); }
            set { _sheet.SetValue(Row, Column, value); }
        }

        public int Row { get; }

        public int Column { get; }

        public Worksheet Worksheet
        {
            get { return _sheet; }
        }
    }

    public sealed partial class ExcelWindow : Window
    {
        public ExcelWindow(int hwnd)
        {
            Hwnd = hwnd;
        }

        public int Hwnd { get; }
    }

    public sealed partial class ExcelWindows : Windows
    {
        private readonly List<Window> _windows;

        public ExcelWindows(List<Window> windows)
        {
            _windows = windows;
        }

        public int Count
        {
            get { return _windows.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return new List<Window>(_windows).GetEnumerator();
        }
    }
}
