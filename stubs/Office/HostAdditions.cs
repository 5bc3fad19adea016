// Stands in for the geometry Excel gives a worksheet window (Microsoft.Office.Interop.Excel): a
// cell's position and size in points, the window's active pane with the cells it shows, and the
// pane's conversion from points to screen pixels. The stand-in grid uses Excel's default cell
// size (48 x 15 points), 100% zoom at 96 dpi, with its top-left corner at the screen origin.
using System;
using Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public partial interface Window
    {
        Pane ActivePane { get; }
    }

    public partial interface Pane
    {
        Range VisibleRange { get; }

        int PointsToScreenPixelsX(int Points);

        int PointsToScreenPixelsY(int Points);
    }

    public partial interface Range
    {
        object Left { get; }

        object Top { get; }

        object Width { get; }

        object Height { get; }
    }
}

namespace OfficeStandIn
{
    public sealed partial class ExcelRange
    {
        internal const double ColumnWidth = 48;
        internal const double RowHeight = 15;

        public object Left
        {
            get { return (Column - 1) * ColumnWidth; }
        }

        public object Top
        {
            get { return (Row - 1) * RowHeight; }
        }

        public object Width
        {
            get { return ColumnWidth; }
        }

        public object Height
        {
            get { return RowHeight; }
        }
    }

    public sealed partial class ExcelWindow
    {
        /// <summary>The sheet the window shows; null until a host puts one in it.</summary>
        public ExcelWorksheet Sheet { get; set; }

        public Pane ActivePane
        {
            get { return new ExcelPane(this); }
        }
    }

    /// <summary>The one pane of an unsplit window, scrolled to A1, showing 20 columns and 30 rows.</summary>
    public sealed partial class ExcelPane : Pane
    {
        private readonly ExcelWindow _window;

        public ExcelPane(ExcelWindow window)
        {
            _window = window;
        }

        public Range VisibleRange
        {
            get { return _window.Sheet == null ? null : new ExcelArea(_window.Sheet, 1, 1, 30, 20); }
        }

        public int PointsToScreenPixelsX(int Points)
        {
            return (int)Math.Round(Points * 96 / 72.0);
        }

        public int PointsToScreenPixelsY(int Points)
        {
            return (int)Math.Round(Points * 96 / 72.0);
        }
    }

    /// <summary>A block of cells on a worksheet, as Excel's Range for more than one cell.</summary>
    public sealed partial class ExcelArea : Range
    {
        private readonly ExcelWorksheet _sheet;
        private readonly int _rows;
        private readonly int _columns;

        public ExcelArea(ExcelWorksheet sheet, int row, int column, int rows, int columns)
        {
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

        public object this[object RowIndex, object ColumnIndex]
        {
            get { return new ExcelRange(_sheet, Row + Convert.ToInt32(RowIndex) - 1, Column + Convert.ToInt32(ColumnIndex) - 1); }
        }

        public int Count
        {
            get { return _rows * _columns; }
        }

        /// <summary>Like Excel: a 1-based array of the values; setting one value fills every cell.</summary>
        public object Value2
        {
            get
            {
                object[,] values = (object[,])Array.CreateInstance(typeof(object), new[] { _rows, _columns }, new[] { 1, 1 });
                for (int r = 1; r <= _rows; r++)
                    for (int c = 1; c <= _columns; c++)
                        values[r, c] = _sheet.GetValue(Row + r - 1, Column + c - 1);
                return values;
            }
            set
            {
                for (int r = 0; r < _rows; r++)
                    for (int c = 0; c < _columns; c++)
                        _sheet.SetValue(Row + r, Column + c, value);
            }
        }

        public int Row { get; }

        public int Column { get; }

        public Worksheet Worksheet
        {
            get { return _sheet; }
        }

        public object Left
        {
            get { return (Column - 1) * ExcelRange.ColumnWidth; }
        }

        public object Top
        {
            get { return (Row - 1) * ExcelRange.RowHeight; }
        }

        public object Width
        {
            get { return _columns * ExcelRange.ColumnWidth; }
        }

        public object Height
        {
            get { return _rows * ExcelRange.RowHeight; }
        }
    }
}
