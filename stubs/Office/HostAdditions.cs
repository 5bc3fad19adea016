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
            get { return _columns * ColumnWidth; }
        }

        public object Height
        {
            get { return _rows * RowHeight; }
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
            get { return _window.Sheet == null ? null : new ExcelRange(_window.Sheet, 1, 1, 30, 20); }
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
}
