using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrareLor.Core
{
    /// <summary>
    /// A single file holding the lookups and the database connections, one entry per
    /// <c>key=value</c> line.
    ///
    /// <para>
    /// Passwords are never part of the payload. After an import, each connection asks for
    /// its password again.
    /// </para>
    /// </summary>
    public static class ConfigurationBundle
    {
        /// <summary>
        /// The key of the line that marks a file as a configuration bundle and carries its
        /// version.
        /// </summary>
        public const string Header = @"BrareLorConfig";

        public const int Version = 1;

        /// <summary>The standard extension for configuration bundles.</summary>
        public const string Extension = @".clx";

        /// <summary>The file's lines, in order, ready to hand to <c>File.WriteAllLines</c>.</summary>
        public static List<string> Write(IEnumerable<string> encodedProfiles,
            IEnumerable<string> encodedConnections)
        {
            List<string> lines = new List<string>();
            // The header line comes first. Read accepts it anywhere, and refuses the file if it is
            // missing.
            lines.Add($"{Header}={Version.ToString(CultureInfo.InvariantCulture)}");
            lines.Add(@"# Passwords are not exported. Enter them once after importing.");
            lines.Add(@"# Window sizes and column widths are not exported either.");

            if (encodedProfiles != null)
                foreach (string profile in encodedProfiles)
                    if (!string.IsNullOrWhiteSpace(profile))
                        lines.Add($"Lookup={profile}");

            if (encodedConnections != null)
                foreach (string connection in encodedConnections)
                    if (!string.IsNullOrWhiteSpace(connection))
                        lines.Add($"Connection={connection}");

            return lines;
        }

        /// <summary>
        /// Reads a bundle, returning the lookups and connections it holds.
        ///
        /// <para>
        /// Unknown keys are skipped rather than refused, so a bundle written by a later version
        /// can still get its lookups in.
        /// </para>
        /// </summary>
        public static BundleContents Read(IEnumerable<string> lines)
        {
            BundleContents contents = new BundleContents();
            if (lines == null)
            {
                contents.Error = @"The file is empty.";
                return contents;
            }

            bool sawHeader = false;
            foreach (string raw in lines)
            {
                if (raw == null)
                    continue;

                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(@"#", StringComparison.Ordinal))
                    continue;

                int split = line.IndexOf('=');
                // Lines with no key, or with no '=' at all, are ignored rather than refused.
                if (split <= 0)
                    continue;

                string key = line.Substring(0, split);
                // Only the first '=' splits the line, so an encoded value may contain '=' itself.
                string value = line.Substring(split + 1);

                if (string.Equals(key, Header, StringComparison.OrdinalIgnoreCase))
                {
                    sawHeader = true;
                    // A version that does not parse is accepted, and only a newer number is
                    // refused. An older or equal one reads on.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int version)
                        && version > Version)
                    {
                        contents.Error = @"This file was written by a newer version of BrareLor. Update this installation and try again.";
                        // The refusal returns at once, so any entries collected before the header
                        // are not used.
                        return contents;
                    }
                }
                else if (string.Equals(key, "Lookup", StringComparison.OrdinalIgnoreCase))
                {
                    contents.Profiles.Add(value);
                }
                else if (string.Equals(key, "Connection", StringComparison.OrdinalIgnoreCase))
                {
                    contents.Connections.Add(value);
                }
            }

            if (!sawHeader)
            {
                contents.Error = @"This is not a BrareLor configuration file.";
                return contents;
            }
            // A valid but empty bundle still reports an error, so IsUsable is false for it.
            if (contents.Profiles.Count == 0 && contents.Connections.Count == 0)
            {
                contents.Error = @"This configuration file contains no lookups or connections.";
            }
            return contents;
        }

        public static string SuggestedFileName(DateTime now)
        {
            // The date uses the invariant culture, so the file name is the same whatever the
            // locale, as in "BrareLorPro-config-2024-01-31.clx".
            return $@"BrareLorPro-config-{now.ToString(@"yyyy-MM-dd", CultureInfo.InvariantCulture)}{Extension}";
        }
    }

    /// <summary>
    /// Even when an error is set, the lists may hold entries that were read before the refusal.
    /// </summary>
    public sealed class BundleContents
    {
        /// <summary>Why the file could not be used, or <c>null</c>.</summary>
        public string Error { get; set; }

        /// <summary>False when the file was refused.</summary>
        public bool IsUsable => Error == null;

        /// <summary>
        /// These are the encoded lookups, kept as stored, in file order.
        /// </summary>
        public List<string> Profiles { get; } = new List<string>();

        /// <summary>The encoded connections, as they were stored in the file.</summary>
        public List<string> Connections { get; } = new List<string>();
    }
}
