using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrareLor.Viewer
{
    /// <summary>
    /// The lines this process logged, kept in memory for "Save diagnostics...". Only the newest
    /// lines are kept, so a long Excel session cannot grow the log without end.
    /// </summary>
    public static class DiagnosticLog
    {
        private const int MaxLines = 1000;
        private static readonly object Gate = new object();
        private static readonly Queue<string> Lines = new Queue<string>();

        public static void Write(LogLevel level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + level + " " + message;
            lock (Gate)
            {
                if (Lines.Count == MaxLines) Lines.Dequeue();
                Lines.Enqueue(line);
            }
        }

        public static void Error(string message, Exception ex)
        {
            Write(LogLevel.Error, ex == null ? message : message + Environment.NewLine + ex);
        }

        /// <summary>
        /// The text of a diagnostics file: version and environment first, then every kept line,
        /// oldest first.
        /// </summary>
        public static string Collect()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("BrareLor diagnostics");
            text.AppendLine("Version: " + typeof(DiagnosticLog).Assembly.GetName().Version);
            text.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            text.AppendLine("Operating system: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)"));
            text.AppendLine("Runtime: " + Environment.Version + (Environment.Is64BitProcess ? " (64-bit process)" : " (32-bit process)"));
            text.AppendLine("Process: " + AppDomain.CurrentDomain.FriendlyName);
            text.AppendLine("Culture: " + CultureInfo.CurrentCulture.Name);
            text.AppendLine("Settings file: " + BrareLorSettings.SettingsPath);
            text.AppendLine();
            lock (Gate)
            {
                if (Lines.Count == 0) text.AppendLine("Nothing was logged.");
                foreach (string line in Lines) text.AppendLine(line);
            }
            return text.ToString();
        }
    }
}
