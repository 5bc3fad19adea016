using System;
using System.IO;

namespace BrareLor.Viewer
{
    /// <summary>
    /// The user guide installed with the program, Guide\Guide.html in the install folder.
    /// </summary>
    public static class UserGuide
    {
        /// <summary>
        /// The install folder is the one above this assembly's folder, as the add-in has it; the
        /// assembly's own folder is tried too. Null when neither holds the guide.
        /// </summary>
        public static string? FindPath()
        {
            string folder = Path.GetDirectoryName(new Uri(typeof(UserGuide).Assembly.CodeBase).LocalPath);
            foreach (string root in new[] { Path.GetDirectoryName(folder), folder })
            {
                if (string.IsNullOrEmpty(root)) continue;
                string candidate = Path.Combine(root, "Guide", "Guide.html");
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }
}
