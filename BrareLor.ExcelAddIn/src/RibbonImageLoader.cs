using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// Pictures for the ribbon's loadImage callback. The button art is not part of the sources, so
    /// every id gets a blank placeholder.
    /// </summary>
    internal static class RibbonImageLoader
    {
        private const int Size = 32;

        /// <summary>Null when the picture cannot be made, which leaves the button without an image.</summary>
        public static stdole.IPictureDisp Load(string imageId)
        {
            try
            {
                using (Bitmap image = new Bitmap(Size, Size))
                {
                    return PictureConverter.ToPictureDisp(image);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>AxHost keeps the OLE picture conversion protected, so a subclass exposes it.</summary>
        private sealed class PictureConverter : AxHost
        {
            private PictureConverter() : base(string.Empty)
            {
            }

            public static stdole.IPictureDisp ToPictureDisp(Image image)
            {
                return GetIPictureDispFromPicture(image) as stdole.IPictureDisp;
            }
        }
    }
}
