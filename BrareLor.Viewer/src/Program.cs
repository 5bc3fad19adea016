using System;
using System.Threading;
using System.Windows;

namespace BrareLor.Viewer
{
    internal static class Program
    {
        /// <summary>
        /// Opens the window the arguments name (lookup when none) and returns once it closes;
        /// 1 when it could not open.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string error = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                DesktopWindows.Open(ViewerLaunchOptions.Parse(args), () => done.Set(), message => { error = message; done.Set(); });
                done.WaitOne();
            }
            if (error == null) return 0;
            MessageBox.Show("Could not open BrareLor: " + error, "BrareLor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return 1;
        }
    }
}
