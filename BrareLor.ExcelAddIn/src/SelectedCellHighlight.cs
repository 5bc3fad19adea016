using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// Draws a petrol-blue outline around the active cell in a small window of its own over the
    /// grid, so the sheet's formatting is never touched. A timer keeps it on the active cell as the
    /// selection, the scroll position or the zoom change.
    /// </summary>
    internal sealed class SelectedCellHighlight : IDisposable
    {
        private const int Thickness = 2;
        private const int FollowMilliseconds = 150;

        private readonly Excel.Application application;
        private readonly Timer timer = new Timer { Interval = FollowMilliseconds };
        private readonly OutlineWindow outline;

        public SelectedCellHighlight(Excel.Application application)
        {
            this.application = application;
            outline = new OutlineWindow(application.Hwnd);
            timer.Tick += (_, __) => Follow();
            timer.Start();
            Follow();
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
            outline.Dispose();
        }

        private void Follow()
        {
            Excel.Window window = null;
            Excel.Pane pane = null;
            Excel.Range cell = null;
            Excel.Range visible = null;
            try
            {
                window = application.ActiveWindow;
                cell = application.ActiveCell;
                if (window == null || cell == null)
                {
                    outline.Hide();
                    return;
                }

                pane = window.ActivePane;
                visible = pane.VisibleRange;
                // Cut to the part of the cell that is on screen; a cell scrolled out of view has none.
                Rectangle area = Rectangle.Intersect(ToScreen(pane, cell), ToScreen(pane, visible));
                if (area.Width <= 2 * Thickness || area.Height <= 2 * Thickness)
                    outline.Hide();
                else
                    outline.ShowAt(area);
            }
            catch (Exception)
            {
                // Excel refuses calls while a cell is being edited; the outline stays where it is.
            }
            finally
            {
                ComReference.Release(visible);
                ComReference.Release(cell);
                ComReference.Release(pane);
                ComReference.Release(window);
            }
        }

        private static Rectangle ToScreen(Excel.Pane pane, Excel.Range range)
        {
            double left = Convert.ToDouble(range.Left);
            double top = Convert.ToDouble(range.Top);
            return Rectangle.FromLTRB(
                pane.PointsToScreenPixelsX((int)left),
                pane.PointsToScreenPixelsY((int)top),
                pane.PointsToScreenPixelsX((int)(left + Convert.ToDouble(range.Width))),
                pane.PointsToScreenPixelsY((int)(top + Convert.ToDouble(range.Height))));
        }

        /// <summary>A borderless window, owned by Excel's, shaped to a frame; it never takes focus or clicks.</summary>
        private sealed class OutlineWindow : Form
        {
            private const int WS_EX_TOOLWINDOW = 0x80;
            private const int WS_EX_NOACTIVATE = 0x08000000;
            private const int WM_NCHITTEST = 0x84;
            private const int HTTRANSPARENT = -1;

            private readonly int ownerHwnd;

            public OutlineWindow(int ownerHwnd)
            {
                this.ownerHwnd = ownerHwnd;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = ColorTranslator.FromHtml("#266C87");
            }

            protected override bool ShowWithoutActivation
            {
                get { return true; }
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                    if (ownerHwnd != 0)
                        cp.Parent = new IntPtr(ownerHwnd);
                    return cp;
                }
            }

            public void ShowAt(Rectangle area)
            {
                if (Bounds != area || Region == null)
                {
                    Bounds = area;
                    Region frame = new Region(new Rectangle(Point.Empty, area.Size));
                    frame.Exclude(new Rectangle(Thickness, Thickness, area.Width - 2 * Thickness, area.Height - 2 * Thickness));
                    Region previous = Region;
                    Region = frame;
                    if (previous != null)
                        previous.Dispose();
                }
                if (!Visible)
                    Show();
            }

            // Clicks on the frame go through to the grid beneath, which runs on the same thread.
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_NCHITTEST)
                {
                    m.Result = new IntPtr(HTTRANSPARENT);
                    return;
                }
                base.WndProc(ref m);
            }
        }
    }
}
