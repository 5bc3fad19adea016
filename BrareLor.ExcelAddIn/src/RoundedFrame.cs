using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// A Border that gets its corners right.
    ///
    /// A rounded border clips its own background to the round rect, but it does
    /// not clip its child - so a fill that runs to the edge (a DataGrid always
    /// does) draws square corners straight through the rounding. This class
    /// sets a rounded clip on the child.
    /// </summary>
    internal sealed class RoundedFrame : Border
    {
        protected override Size ArrangeOverride(Size finalSize)
        {
            // The child is arranged first so its RenderSize is current for the clip.
            Size result = base.ArrangeOverride(finalSize);

            UIElement content = Child;
            // A zero-sized child is left unclipped; a geometry that small would have nothing to
            // do.
            if (content != null && content.RenderSize.Width > 0 && content.RenderSize.Height > 0)
            {
                // The clip is in the child's own coordinates; its corner radius
                // is the frame's less half the border thickness, so the child's
                // corners follow the middle of the stroke.
                double offset = BorderThickness.Left / 2;
                // Only the top-left radius and left border are used; e.g. radius 8 with border 2
                // gives a clip radius of 7, floored at 0.
                double clip = System.Math.Max(0, CornerRadius.TopLeft - offset);
                content.Clip = new RectangleGeometry(
                    new Rect(0, 0, content.RenderSize.Width, content.RenderSize.Height),
                    clip,
                    clip);
            }

            // The frame itself stays unclipped so its own stroke draws in full.
            Clip = null;

            return result;
        }
    }
}
