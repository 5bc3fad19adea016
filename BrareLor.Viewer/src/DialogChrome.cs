using System.Windows;
using System.Windows.Media;

namespace BrareLor.Viewer
{
    /// <summary>
    /// The look every BrareLor dialog shares on top of its own size and placement.
    /// </summary>
    internal static class DialogChrome
    {
        /// <summary>
        /// Called after size, resize mode and start location are set. Layout rounding and display
        /// text keep the small Segoe UI text and the one-pixel lines sharp.
        /// </summary>
        public static void Apply(Window window)
        {
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
        }
    }
}
