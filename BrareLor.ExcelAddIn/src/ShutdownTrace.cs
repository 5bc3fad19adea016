using System;
using System.Diagnostics;

namespace BrareLor.ExcelAddIn
{
    internal static class ShutdownTrace
    {
        /// <summary>
        /// Writes one breadcrumb of the teardown to the trace listeners (the debugger output on
        /// Windows), so a shutdown that hangs shows its last step. Never throws.
        /// </summary>
        public static void Step(string message)
        {
            try
            {
                Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " BrareLor: " + message);
            }
            catch (Exception)
            {
            }
        }
    }
}
