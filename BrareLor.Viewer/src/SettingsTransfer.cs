using System.Collections.Generic;
using System.Linq;
using BrareLor.Core;

namespace BrareLor.Viewer
{
    /// <summary>
    /// The lookups and connections as a configuration bundle and back, for the settings window's
    /// export and import.
    /// </summary>
    internal static class SettingsTransfer
    {
        /// <summary>
        /// The bundle's lines. The bundle writes what it is given, so the password, the window size
        /// and the column widths are taken out here, on copies.
        /// </summary>
        public static List<string> Export(IEnumerable<LookupProfileEntry> profiles, IEnumerable<ConnectionEntry> connections)
        {
            return ConfigurationBundle.Write(
                profiles.Select(profile =>
                {
                    LookupProfileEntry copy = profile.Clone();
                    copy.WindowSize = string.Empty;
                    copy.ColumnWidths = string.Empty;
                    return copy.Encode();
                }),
                connections.Select(connection =>
                {
                    ConnectionEntry copy = connection.Clone();
                    copy.Password = string.Empty;
                    return copy.Encode();
                }));
        }

        /// <summary>
        /// The connections a bundle holds, each without a password, so it is asked for again even
        /// when a file carries one.
        /// </summary>
        public static List<ConnectionEntry> ReadConnections(BundleContents contents)
        {
            return contents.Connections.Select(encoded =>
            {
                ConnectionEntry entry = ConnectionEntry.Decode(encoded);
                entry.Password = string.Empty;
                return entry;
            }).ToList();
        }
    }
}
