/*
 * Saves settings lines by writing them to a sibling ".new" file and then swapping that file into
 * place. Before each save, the previous file is rotated into up to three numbered backups. A
 * failure while rotating backups is swallowed, but any failure while writing or swapping reaches
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrareLor.ExcelAddIn
{
    internal static class SettingsFileWriter
    {
        private const int Generations = 3;

        public static void Write(string path, IEnumerable<string> lines)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A settings path is required.", "path");

            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            RollBackups(path);

            string replacement = path + ".new";
            // The lines are fully enumerated before writing. If the sequence throws, the settings
            // file itself is left untouched, although the backups have already rotated by then.
            File.WriteAllLines(replacement, new List<string>(lines).ToArray());
            // File.Replace needs an existing destination, so a first save moves the file into
            // place instead. Passing null means Replace keeps no backup of its own.
            if (File.Exists(path)) File.Replace(replacement, path, null);
            else File.Move(replacement, path);
        }

        private static void RollBackups(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                // Runs oldest first so no backup is overwritten before it has been copied on. With
                // three generations the steps are bak2 to bak3, then bak1 to bak2, then the
                // current file to bak1.
                for (int generation = Generations - 1; generation >= 1; generation--)
                {
                    string older = BackupPath(path, generation + 1);
                    string newer = BackupPath(path, generation);
                    if (File.Exists(newer)) File.Copy(newer, older, true);
                }
                File.Copy(path, BackupPath(path, 1), true);
            }
            catch (Exception)
            {
                // A missing or locked backup never blocks the user's actual save.
            }
        }

        private static string BackupPath(string path, int generation)
        {
            string folder = Path.GetDirectoryName(path) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            // For example, "C:\cfg\app.ini" at generation 2 becomes "C:\cfg\app.bak2.ini".
            return Path.Combine(folder, name + ".bak" + generation + extension);
        }
    }
}
