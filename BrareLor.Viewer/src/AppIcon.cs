using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrareLor.Viewer
{
    // Loads the assembly's own icon for the window bar and the taskbar, from the
    // brarelor.ico pack resource.
    static class AppIcon
    {
        /// <summary>
        /// Serialises the first load so the decoder runs at most once, even if several windows open
        /// at the same time.
        /// </summary>
        static readonly object Gate = new object();
        static ImageSource? cached;
        static bool attempted;

        public static ImageSource? Load()
        {
            lock (Gate)
            {
                if (attempted)
                {
                    return cached;
                }
                // Set before decoding, so a failed load is not retried. Later calls return the
                // cached null.
                attempted = true;

                try
                {
                    var assembly = typeof(AppIcon).Assembly;
                    var name = assembly.GetName().Name;

                    var decoder = BitmapDecoder.Create(
                        new Uri("pack://application:,,,/" + name + ";component/brarelor.ico"),
                        BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad);

                    // The frame closest to 32 pixels wide; on a tie, the larger one.
                    var frame = decoder.Frames.OrderBy(f => Math.Abs(f.PixelWidth - 32)).ThenByDescending(f => f.PixelWidth).First();
                    // The copy is frozen so one bitmap can be shared by every window.
                    cached = new WriteableBitmap(frame);
                    cached.Freeze();
                }
                catch
                {
                    cached = null;
                }

                return cached;
            }
        }
    }
}
