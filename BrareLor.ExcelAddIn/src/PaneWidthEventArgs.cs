using System;

namespace BrareLor.ExcelAddIn
{
    /// <summary>Carries the width a pane would like to have.</summary>
    internal sealed class PaneWidthEventArgs : EventArgs
    {
        public PaneWidthEventArgs(double preferredWidth)
        {
            // The width in device-independent units, as WPF uses for pane sizes.
            PreferredWidth = preferredWidth;
        }

        public double PreferredWidth { get; private set; }
    }
}
