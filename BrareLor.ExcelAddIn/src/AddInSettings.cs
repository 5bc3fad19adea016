/*
 * Holds per-user add-in preferences and the current lookup and connection fields, read from and
 * written to a key=value file in the user's application data folder. Load starts from built-in
 * defaults and overrides them key by key from the file. It parses and clamps numbers, collects
 * Connection.* and Profile* lines into lists, and then calls ApplyActiveProfile so the chosen
 * profile and its connection overwrite the flat lookup and connection fields. Save rewrites only
 * the viewer, ribbon, pane, limit and active-profile keys, and carries other keyed lines over, so
 * connection, profile and query lines survive. SaveColumnColors and SaveTableOffset edit one field
 * of one stored profile line in place. The Normalize and Resolve helpers keep captions and the
 * pane trigger to allowed forms on both read and write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// Per-user add-in settings, persisted as a small key=value file.
    /// </summary>
    internal sealed class AddInSettings
    {
        /// <summary>
        /// Bounds applied through Clamp on both Load and Save; for example, a stored PaneWidth of
        /// 1000 loads as 900 and 200 loads as 320.
        /// </summary>
        public const int MinPaneWidth = 320;
        public const int MaxPaneWidth = 900;
        public const int MinPaneHeight = 120;
        public const int MaxPaneHeight = 600;
        public const int MinTableVisibleWidth = 220;
        /// <summary>Upper bound for the pane-table left offset pixels.</summary>
        public const int MaxPaneTableLeftOffset = 1600;
        /// <summary>Max length of Home tab group/button captions.</summary>
        public const int MaxHomeTabLabelLength = 64;
        /// <summary>Built-in default Ribbon group caption when no custom group label is set.</summary>
        public const string DefaultHomeTabGroupLabel = "Caldebex";

        // Lookup viewer window.
        public bool ViewerKeepOnTop { get; set; }
        public bool ViewerRestorePosition { get; set; }
        public bool ViewerOpenEmptyWindow { get; set; }

        /// <summary>Add Lookup to Excel's right-click cell menu.</summary>
        public bool ShowContextMenuItem { get; set; }

        /// <summary>Show the Lookup button on the Home tab.</summary>
        public bool ShowLookupOnHomeTab { get; set; }

        /// <summary>Caption for the Home tab group; empty uses DefaultHomeTabGroupLabel.</summary>
        public string HomeTabGroupLabel { get; set; }

        /// <summary>Caption for the Lookup button; empty uses the built-in "Lookup" label.</summary>
        public string HomeTabLookupLabel { get; set; }

        /// <summary>Allow the F3 key to open the lookup window.</summary>
        public bool EnableF3Shortcut { get; set; }

        /// <summary>Highlight the cell used for lookup.</summary>
        public bool HighlightSelectedCell { get; set; }

        // Pinned task pane.
        public bool UseTaskPane { get; set; }

        /// <summary>Manual, Cell, or Row lookup trigger for the pinned pane.</summary>
        public string PaneLookupTrigger { get; set; }

        /// <summary>
        /// Not stored itself but derived from PaneLookupTrigger: true for Cell or Row, and false
        /// for Manual or any unrecognized text. Setting true always chooses Row, so assigning true
        /// to a pane in Cell mode switches it to Row.
        /// </summary>
        public bool PaneFollowSelection
        {
            get { return !IsManualPaneLookup(PaneLookupTrigger); }
            set { PaneLookupTrigger = value ? "Row" : "Manual"; }
        }

        /// <summary>
        /// Kept between MinPaneWidth and MaxPaneWidth when loaded or saved; the setter itself
        /// accepts any value.
        /// </summary>
        public int PaneWidth { get; set; }

        /// <summary>Where the pinned pane docks (default Right).</summary>
        public string PaneDock { get; set; }

        /// <summary>Height of the pinned pane.</summary>
        public int PaneHeight { get; set; }

        /// <summary>Left offset of the pane table, in pixels.</summary>
        public int PaneTableLeftOffset { get; set; }

        // Saved pane column widths.
        public string PaneColumnWidths { get; set; }

        /// <summary>
        /// Held within 1 to 500 by Load, Save and ApplyActiveProfile; the default is 50.
        /// </summary>
        public int LookupLimit { get; set; }
        public string DataSourceKind { get; set; }
        public string ConnectionHost { get; set; }
        public int ConnectionPort { get; set; }
        public string ConnectionDatabase { get; set; }
        public string ConnectionUser { get; set; }
        /// <summary>
        /// Load passes the stored text through SettingsSecret.Unprotect before assigning it here.
        /// </summary>
        public string ConnectionPassword { get; set; }
        public bool ConnectionWindowsAuth { get; set; }
        public bool ConnectionTrustCertificate { get; set; }
        public string ConnectionCharset { get; set; }

        // Lookup query: Simple (table and columns) or Custom (query text).
        public string LookupQueryMode { get; set; }
        public string LookupTable { get; set; }
        public string LookupSearchColumn { get; set; }
        public string LookupDisplayColumns { get; set; }
        public string LookupSortColumns { get; set; }
        public string LookupColumnLabels { get; set; }
        /// <summary>
        /// Filled from Profile* lines during Load in file order; profiles with a blank name are
        /// dropped.
        /// </summary>
        public List<LookupProfileEntry> Profiles { get; set; }
        public string ActiveProfile { get; set; }
        /// <summary>
        /// Filled from Connection.* lines during Load in file order; nameless entries are dropped.
        /// </summary>
        public List<ConnectionEntry> Connections { get; set; }
        public string LookupMatchMode { get; set; }
        public string LookupQueryText { get; set; }
        /// <summary>
        /// Clamped to 1 through 120 when read from the file; the default is 8.
        /// </summary>
        public int CommandTimeoutSeconds { get; set; }

        /// <summary>Folder for this user's add-in state.</summary>
        public static string SettingsDirectory
        {
            get
            {
                // Resolves under the per-user roaming application data folder, so each Windows
                // user gets a separate settings file.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrareLorPro");
            }
        }

        public static string SettingsPath
        {
            get { return Path.Combine(SettingsDirectory, "settings.ini"); }
        }

        /// <summary>
        /// Builds a fresh object from defaults plus the file on every call, and nothing is cached;
        /// the ribbon calls this on each visibility and caption callback.
        /// </summary>
        public static AddInSettings Load()
        {
            // These defaults stand when the file or a key is missing or unparsable.
            // HighlightSelectedCell, ConnectionWindowsAuth and ConnectionTrustCertificate are not
            // listed here and start as false.
            AddInSettings settings = new AddInSettings
            {
                ViewerKeepOnTop = true,
                ViewerRestorePosition = true,
                ViewerOpenEmptyWindow = false,
                ShowContextMenuItem = true,
                ShowLookupOnHomeTab = false,
                HomeTabLookupLabel = string.Empty,
                HomeTabGroupLabel = string.Empty,
                EnableF3Shortcut = false,
                UseTaskPane = true,
                PaneLookupTrigger = "Manual",
                PaneWidth = 420,
                PaneDock = "Right",
                PaneHeight = 240,
                PaneTableLeftOffset = 0,
                PaneColumnWidths = string.Empty,
                LookupLimit = 50,
                DataSourceKind = "MySQL",
                ConnectionHost = string.Empty,
                ConnectionPort = 3306,
                ConnectionDatabase = string.Empty,
                ConnectionUser = string.Empty,
                ConnectionPassword = string.Empty,
                ConnectionCharset = "utf8mb4",
                LookupQueryMode = "Simple",
                LookupTable = string.Empty, LookupSearchColumn = string.Empty,
                LookupDisplayColumns = "*", LookupSortColumns = string.Empty, LookupColumnLabels = string.Empty,
                Profiles = new List<LookupProfileEntry>(),
                Connections = new List<ConnectionEntry>(),
                ActiveProfile = string.Empty,
                LookupMatchMode = "Exact", LookupQueryText = string.Empty, CommandTimeoutSeconds = 8,
            };
            // Without a file the defaults are returned directly; ApplyActiveProfile would have
            // nothing to apply because both lists are still empty.
            if (!File.Exists(SettingsPath))
            {
                return settings;
            }

            // A later line overrides an earlier one for the same key, except Connection.* and
            // Profile* lines, which each add a list entry. ConnectionWindowsAuth and
            // ConnectionTrustCertificate become false for any value other than True (in any case),
            // while the other bool keys keep their prior value when parsing fails.
            foreach (string raw in File.ReadAllLines(SettingsPath))
            {
                int eq = raw.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty, such as "=x".
                if (eq <= 0)
                {
                    continue;
                }

                string key = raw.Substring(0, eq).Trim();
                // Splits on the first '=' only, so a value may itself contain '=': "PaneDock=a=b"
                // gives key PaneDock and value "a=b". Keys match case-insensitively, unparsable
                // bool and int values leave the field unchanged, and unknown keys are ignored.
                string value = raw.Substring(eq + 1).Trim();
                if (string.Equals(key, "ViewerKeepOnTop", StringComparison.OrdinalIgnoreCase))
                { bool parsed; if (bool.TryParse(value, out parsed)) { settings.ViewerKeepOnTop = parsed; } }
                else if (string.Equals(key, "ViewerRestorePosition", StringComparison.OrdinalIgnoreCase))
                { bool parsed; if (bool.TryParse(value, out parsed)) { settings.ViewerRestorePosition = parsed; } }
                else if (string.Equals(key, "ViewerOpenEmptyWindow", StringComparison.OrdinalIgnoreCase))
                { bool parsed; if (bool.TryParse(value, out parsed)) { settings.ViewerOpenEmptyWindow = parsed; } }
                else if (string.Equals(key, "ShowContextMenuItem", StringComparison.OrdinalIgnoreCase))
                { bool parsed; if (bool.TryParse(value, out parsed)) { settings.ShowContextMenuItem = parsed; } }
                else if (string.Equals(key, "HomeTabGroupLabel", StringComparison.OrdinalIgnoreCase))
                { settings.HomeTabGroupLabel = NormalizeHomeTabLabel(value); }
                else if (string.Equals(key, "HomeTabLookupLabel", StringComparison.OrdinalIgnoreCase))
                { settings.HomeTabLookupLabel = NormalizeHomeTabLabel(value); }
                else if (string.Equals(key, "ShowLookupOnHomeTab", StringComparison.OrdinalIgnoreCase))
                { bool parsed; if (bool.TryParse(value, out parsed)) { settings.ShowLookupOnHomeTab = parsed; } }
                else if (string.Equals(key, "EnableF3Shortcut", StringComparison.OrdinalIgnoreCase))
                { bool parsed; if (bool.TryParse(value, out parsed)) { settings.EnableF3Shortcut = parsed; } }
                else if (string.Equals(key, "HighlightSelectedCell", StringComparison.OrdinalIgnoreCase))
                { bool parsed; if (bool.TryParse(value, out parsed)) { settings.HighlightSelectedCell = parsed; } }
                else if (string.Equals(key, "UseTaskPane", StringComparison.OrdinalIgnoreCase))
                { bool parsed; if (bool.TryParse(value, out parsed)) { settings.UseTaskPane = parsed; } }
                else if (string.Equals(key, "PaneFollowSelection", StringComparison.OrdinalIgnoreCase))
                { bool parsed; if (bool.TryParse(value, out parsed)) { settings.PaneLookupTrigger = parsed ? "Row" : "Manual"; } }
                else if (string.Equals(key, "PaneLookupTrigger", StringComparison.OrdinalIgnoreCase))
                { settings.PaneLookupTrigger = NormalizePaneLookupTrigger(value); }
                else if (string.Equals(key, "PaneWidth", StringComparison.OrdinalIgnoreCase))
                { int parsed; if (int.TryParse(value, out parsed)) { settings.PaneWidth = Clamp(parsed, AddInSettings.MinPaneWidth, AddInSettings.MaxPaneWidth); } }
                else if (string.Equals(key, "PaneDock", StringComparison.OrdinalIgnoreCase))
                { settings.PaneDock = Fallback(value, settings.PaneDock); }
                else if (string.Equals(key, "PaneHeight", StringComparison.OrdinalIgnoreCase))
                { int parsed; if (int.TryParse(value, out parsed)) { settings.PaneHeight = Clamp(parsed, AddInSettings.MinPaneHeight, AddInSettings.MaxPaneHeight); } }
                else if (string.Equals(key, "PaneTableLeftOffset", StringComparison.OrdinalIgnoreCase))
                { int parsed; if (int.TryParse(value, out parsed)) { settings.PaneTableLeftOffset = Clamp(parsed, 0, AddInSettings.MaxPaneTableLeftOffset); } }
                else if (string.Equals(key, "PaneColumnWidths", StringComparison.OrdinalIgnoreCase))
                { settings.PaneColumnWidths = value ?? string.Empty; }
                else if (string.Equals(key, "LookupLimit", StringComparison.OrdinalIgnoreCase))
                { int parsed; if (int.TryParse(value, out parsed)) { settings.LookupLimit = Clamp(parsed, 1, 500); } }
                else if (string.Equals(key, "CommandTimeoutSeconds", StringComparison.OrdinalIgnoreCase))
                { int parsed; if (int.TryParse(value, out parsed)) { settings.CommandTimeoutSeconds = Clamp(parsed, 1, 120); } }
                else if (string.Equals(key, "ConnectionPort", StringComparison.OrdinalIgnoreCase))
                { int parsed; if (int.TryParse(value, out parsed)) { settings.ConnectionPort = Clamp(parsed, 1, 65535); } }
                else if (string.Equals(key, "ConnectionPassword", StringComparison.OrdinalIgnoreCase))
                { settings.ConnectionPassword = SettingsSecret.Unprotect(value); }
                else if (string.Equals(key, "DataSourceKind", StringComparison.OrdinalIgnoreCase))
                { settings.DataSourceKind = Fallback(value, settings.DataSourceKind); }
                else if (string.Equals(key, "ConnectionHost", StringComparison.OrdinalIgnoreCase))
                { settings.ConnectionHost = value; }
                else if (string.Equals(key, "ConnectionDatabase", StringComparison.OrdinalIgnoreCase))
                { settings.ConnectionDatabase = value; }
                else if (string.Equals(key, "ConnectionUser", StringComparison.OrdinalIgnoreCase))
                { settings.ConnectionUser = value; }
                else if (string.Equals(key, "ConnectionWindowsAuth", StringComparison.OrdinalIgnoreCase))
                { settings.ConnectionWindowsAuth = string.Equals(value, "True", StringComparison.OrdinalIgnoreCase); }
                else if (string.Equals(key, "ConnectionTrustCertificate", StringComparison.OrdinalIgnoreCase))
                { settings.ConnectionTrustCertificate = string.Equals(value, "True", StringComparison.OrdinalIgnoreCase); }
                else if (string.Equals(key, "ConnectionCharset", StringComparison.OrdinalIgnoreCase))
                { settings.ConnectionCharset = value; }
                else if (string.Equals(key, "LookupQueryMode", StringComparison.OrdinalIgnoreCase))
                { settings.LookupQueryMode = Fallback(value, settings.LookupQueryMode); }
                else if (string.Equals(key, "LookupTable", StringComparison.OrdinalIgnoreCase))
                { settings.LookupTable = value; }
                else if (string.Equals(key, "LookupSearchColumn", StringComparison.OrdinalIgnoreCase))
                { settings.LookupSearchColumn = value; }
                else if (string.Equals(key, "LookupDisplayColumns", StringComparison.OrdinalIgnoreCase))
                { settings.LookupDisplayColumns = Fallback(value, "*"); }
                else if (string.Equals(key, "LookupSortColumns", StringComparison.OrdinalIgnoreCase))
                { settings.LookupSortColumns = value ?? string.Empty; }
                else if (string.Equals(key, "LookupColumnLabels", StringComparison.OrdinalIgnoreCase))
                { settings.LookupColumnLabels = value ?? string.Empty; }
                else if (string.Equals(key, "ProfileActive", StringComparison.OrdinalIgnoreCase))
                { settings.ActiveProfile = value ?? string.Empty; }
                else if (key.StartsWith("Connection.", StringComparison.OrdinalIgnoreCase))
                {
                    // Any key beginning with "Connection." adds one decoded entry; an entry
                    // without a name is discarded.
                    ConnectionEntry connection = ConnectionEntry.Decode(value);
                    if (!string.IsNullOrWhiteSpace(connection.Name))
                    {
                        settings.Connections.Add(connection);
                    }
                }
                else if (key.StartsWith("Profile", StringComparison.OrdinalIgnoreCase))
                {
                    // ProfileActive is caught by the earlier exact test and never reaches here.
                    // Any other key starting with Profile, in any case, adds a decoded profile,
                    // and nameless ones are dropped.
                    LookupProfileEntry profile = LookupProfileEntry.Decode(value);
                    if (!string.IsNullOrWhiteSpace(profile.Name))
                    {
                        settings.Profiles.Add(profile);
                    }
                }
                else if (string.Equals(key, "LookupMatchMode", StringComparison.OrdinalIgnoreCase))
                { settings.LookupMatchMode = Fallback(value, settings.LookupMatchMode); }
                else if (string.Equals(key, "LookupQueryText", StringComparison.OrdinalIgnoreCase))
                { settings.LookupQueryText = SettingsSecret.DecodeMultiline(value); }
            }

            // Runs after all lines are read so both lists are complete; a usable active profile
            // overwrites the flat lookup and connection values just loaded.
            settings.ApplyActiveProfile();
            return settings;
        }

        /// <summary>
        /// Null, empty or whitespace-only input returns fallback unchanged; other input comes back
        /// trimmed, for example "  Left " gives "Left".
        /// </summary>
        private static string Fallback(string value, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return fallback;
        }

        /// <summary>
        /// Bounds are inclusive: Clamp(0, 1, 500) is 1, Clamp(700, 1, 500) is 500 and Clamp(42, 1,
        /// 500) is 42.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }

        /// <summary>
        /// Writes the add-in's own keys and keeps the other keyed lines of the
        /// settings file.
        /// </summary>
        public void Save()
        {
            // Creates the folder so the first save can write the file; nothing happens if the
            // folder already exists.
            Directory.CreateDirectory(SettingsDirectory);
            // Bools concatenate as True or False, which bool.TryParse reads back.
            // PaneFollowSelection is written before PaneLookupTrigger, and on Load the later line
            // wins, so a Cell trigger reads back as Cell even though PaneFollowSelection=True
            // alone would give Row.
            string[] entries = new[]
            {
                "ViewerKeepOnTop=" + ViewerKeepOnTop,
                "ViewerRestorePosition=" + ViewerRestorePosition,
                "ViewerOpenEmptyWindow=" + ViewerOpenEmptyWindow,
                "ShowContextMenuItem=" + ShowContextMenuItem,
                "ShowLookupOnHomeTab=" + ShowLookupOnHomeTab,
                "HomeTabLookupLabel=" + NormalizeHomeTabLabel(HomeTabLookupLabel),
                "HomeTabGroupLabel=" + NormalizeHomeTabLabel(HomeTabGroupLabel),
                "EnableF3Shortcut=" + EnableF3Shortcut,
                "HighlightSelectedCell=" + HighlightSelectedCell,
                "UseTaskPane=" + UseTaskPane,
                "PaneFollowSelection=" + PaneFollowSelection,
                "PaneLookupTrigger=" + NormalizePaneLookupTrigger(PaneLookupTrigger),
                "PaneWidth=" + Clamp(PaneWidth, AddInSettings.MinPaneWidth, AddInSettings.MaxPaneWidth),
                "PaneDock=" + (PaneDock ?? "Right"),
                "PaneHeight=" + Clamp(PaneHeight, AddInSettings.MinPaneHeight, AddInSettings.MaxPaneHeight),
                "PaneTableLeftOffset=" + Clamp(PaneTableLeftOffset, 0, AddInSettings.MaxPaneTableLeftOffset),
                "PaneColumnWidths=" + (PaneColumnWidths ?? string.Empty),
                "LookupLimit=" + Clamp(LookupLimit, 1, 500),
                "ProfileActive=" + (ActiveProfile ?? string.Empty),
            };
            // Collects the key names written above. The comparer ignores case, so an existing line
            // such as paneWidth=500 is replaced rather than duplicated.
            HashSet<string> owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in entries)
            {
                int eq = entry.IndexOf('=');
                if (eq > 0)
                {
                    owned.Add(entry.Substring(0, eq));
                }
            }

            List<string> kept = new List<string>();
            if (File.Exists(SettingsPath))
            {
                foreach (string raw in File.ReadAllLines(SettingsPath))
                {
                    int eq = raw.IndexOf('=');
                    // Keeps only lines with a non-empty key that this method does not write
                    // itself; lines without '=' are dropped from the rewritten file.
                    if (eq > 0 && !owned.Contains(raw.Substring(0, eq)))
                    {
                        kept.Add(raw);
                    }
                }
            }

            // Owned entries come first and preserved lines follow in their original order, so
            // Connection and Profile entries load back in the same list order.
            List<string> lines = new List<string>(entries);
            lines.AddRange(kept);
            SettingsFileWriter.Write(SettingsPath, lines);
        }

        // Update a single field of a saved profile.
        public static void SaveColumnColors(string profileName, string encodedColors)
        {
            SaveProfileField(profileName, "colors", encodedColors);
        }

        public static void SaveTableOffset(string profileName, int offset)
        {
            // Clamped to 0 through MaxPaneTableLeftOffset and formatted with invariant digits, so
            // 2000 is stored as "1600".
            SaveProfileField(profileName, "offset", Clamp(offset, 0, AddInSettings.MaxPaneTableLeftOffset).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Rewrites one profile line in the raw file without going through Load or Save, so
        /// existing settings objects are not updated. All other lines, including ones Load would
        /// skip, are written back unchanged.
        /// </summary>
        private static void SaveProfileField(string profileName, string field, string value)
        {
            // A blank profile name or a missing file is a no-op; no file is created.
            if (string.IsNullOrWhiteSpace(profileName) || !File.Exists(SettingsPath))
            {
                return;
            }

            string[] lines = File.ReadAllLines(SettingsPath);
            bool updated = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                int eq = raw.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                string key = raw.Substring(0, eq);
                // ProfileActive also starts with Profile but holds a name rather than an encoded
                // entry, so it is excluded before decoding.
                if (!key.StartsWith("Profile", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "ProfileActive", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Names compare case-insensitively; only the first matching line changes because
                // the loop breaks after the update.
                LookupProfileEntry entry = LookupProfileEntry.Decode(raw.Substring(eq + 1));
                if (!string.Equals(entry.Name, profileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(field, "colors", StringComparison.Ordinal))
                {
                    entry.ColumnColors = value ?? string.Empty;
                }
                else if (string.Equals(field, "offset", StringComparison.Ordinal))
                {
                    entry.TableOffset = value ?? string.Empty;
                }
                else
                {
                    // An unrecognized field name returns before any write, so the file is left as
                    // it was.
                    return;
                }

                // Reuses the original key text so the line keeps its position and key; only the
                // value is re-encoded.
                lines[i] = key + "=" + entry.Encode();
                updated = true;
                break;
            }

            // No matching profile line means the file is not rewritten.
            if (!updated)
            {
                return;
            }

            SettingsFileWriter.Write(SettingsPath, lines);
        }

        /// <summary>Returns the selected profile, or the first usable one (else the first)
        /// when the selected name is not found.</summary>
        public LookupProfileEntry FindActiveProfile()
        {
            // Returns null only when there are no profiles; otherwise some entry is always
            // returned.
            if (Profiles == null || Profiles.Count == 0)
            {
                return null;
            }

            // A name match wins even when that profile is not usable; ApplyActiveProfile then
            // leaves the current fields as they are.
            if (!string.IsNullOrWhiteSpace(ActiveProfile))
            {
                foreach (LookupProfileEntry entry in Profiles)
                {
                    if (string.Equals(entry.Name, ActiveProfile, StringComparison.OrdinalIgnoreCase))
                    {
                        return entry;
                    }
                }
            }

            foreach (LookupProfileEntry entry in Profiles)
            {
                if (entry.IsUsable)
                {
                    return entry;
                }
            }

            // Reached when no name matched and no profile is usable; for example, unusable
            // profiles A and B with an empty ActiveProfile return A.
            return Profiles[0];
        }

        /// <summary>
        /// Copies the selected profile and its connection into the current lookup fields.
        /// Without a usable profile the stored current lookup stays.
        /// </summary>
        public void ApplyActiveProfile()
        {
            LookupProfileEntry profile = FindActiveProfile();
            if (profile == null || !profile.IsUsable)
            {
                return;
            }

            // Applied before the lookup fields. If no connection is found, the connection values
            // loaded from the flat keys stay.
            ApplyConnectionFor(profile);

            LookupTable = profile.Table ?? string.Empty;
            LookupSearchColumn = profile.SearchColumn ?? string.Empty;
            // Blank display columns, query mode and match mode fall back to *, Simple and Exact.
            // Table, search, sort, labels and query text are copied as they are, with null
            // becoming empty.
            LookupDisplayColumns = Fallback(profile.DisplayColumns, "*");
            LookupSortColumns = profile.SortColumns ?? string.Empty;
            LookupColumnLabels = profile.ColumnLabels ?? string.Empty;
            LookupQueryMode = Fallback(profile.QueryMode, "Simple");
            LookupQueryText = profile.QueryText ?? string.Empty;
            LookupMatchMode = Fallback(profile.MatchMode, "Exact");
            // A zero or negative profile limit keeps the LookupLimit already loaded; a positive
            // one is clamped, so 800 becomes 500.
            if (profile.Limit > 0)
            {
                LookupLimit = Clamp(profile.Limit, 1, 500);
            }
        }

        /// <summary>Chooses connection fields for the active lookup profile.</summary>
        private void ApplyConnectionFor(LookupProfileEntry profile)
        {
            // With no stored connections the flat connection fields are left untouched.
            if (Connections == null || Connections.Count == 0)
            {
                return;
            }

            ConnectionEntry entry = null;
            // Looks up the profile's named connection case-insensitively; if the name is blank or
            // unknown, the first usable connection is used instead.
            if (profile != null && !string.IsNullOrWhiteSpace(profile.ConnectionName))
            {
                foreach (ConnectionEntry conn in Connections)
                {
                    if (string.Equals(conn.Name, profile.ConnectionName, StringComparison.OrdinalIgnoreCase))
                    {
                        entry = conn;
                        break;
                    }
                }
            }

            if (entry == null)
            {
                foreach (ConnectionEntry conn in Connections)
                {
                    if (conn.IsUsable)
                    {
                        entry = conn;
                        break;
                    }
                }
            }

            // If no connection is found by either path, the fields stay as loaded.
            if (entry == null)
            {
                return;
            }

            // A blank kind falls back to MySQL.
            DataSourceKind = Fallback(entry.Kind, "MySQL");
            ConnectionHost = entry.Host ?? string.Empty;
            // A stored port of zero or less takes ConnectionEntry.DefaultPort for the entry's kind
            // instead of keeping the flat ConnectionPort.
            ConnectionPort = entry.Port > 0 ? entry.Port : ConnectionEntry.DefaultPort(entry.Kind);
            ConnectionDatabase = entry.Database ?? string.Empty;
            ConnectionUser = entry.User ?? string.Empty;
            ConnectionPassword = entry.Password ?? string.Empty;
            ConnectionCharset = Fallback(entry.Charset, "utf8mb4");
            ConnectionWindowsAuth = entry.WindowsAuthentication;
            ConnectionTrustCertificate = entry.TrustServerCertificate;
        }

        /// <summary>
        /// Unknown, empty or null text normalizes to Manual, so this is true for anything other
        /// than Cell or Row.
        /// </summary>
        public static bool IsManualPaneLookup(string value)
        {
            return string.Equals(NormalizePaneLookupTrigger(value), "Manual", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for Row in any case; Cell gives false.
        /// </summary>
        public static bool IsRowPaneLookup(string value)
        {
            return string.Equals(NormalizePaneLookupTrigger(value), "Row", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Trims, replaces control chars with spaces, and caps length for Home tab captions.</summary>
        public static string NormalizeHomeTabLabel(string value)
        {
            // Null, empty and whitespace-only input all give an empty string, which the Resolve
            // helpers turn into the default caption.
            if (string.IsNullOrEmpty(value) || value.Trim().Length == 0)
            {
                return string.Empty;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder(value.Length);
            foreach (char ch in value)
            {
                // Each control character becomes one space rather than being removed, so A, tab, B
                // becomes "A B".
                builder.Append(char.IsControl(ch) ? ' ' : ch);
            }

            string cleaned = builder.ToString().Trim();
            // Cuts to 64 characters after trimming, then trims again so a cut that lands just
            // after a space leaves no trailing blank.
            return cleaned.Length <= AddInSettings.MaxHomeTabLabelLength
                ? cleaned
                : cleaned.Substring(0, AddInSettings.MaxHomeTabLabelLength).Trim();
        }

        /// <summary>Effective group caption for the Home tab (default Caldebex when unset).</summary>
        public static string ResolveHomeTabGroupLabel(string value)
        {
            // Normalizing first means a caption of only spaces or control characters still falls
            // back to the default group name.
            string trimmed = NormalizeHomeTabLabel(value);
            return trimmed.Length == 0
                ? AddInSettings.DefaultHomeTabGroupLabel
                : trimmed;
        }

        /// <summary>Effective Lookup button caption (default Lookup when unset).</summary>
        public static string ResolveHomeTabLabel(string value)
        {
            string trimmed = NormalizeHomeTabLabel(value);
            return trimmed.Length == 0 ? "Lookup" : trimmed;
        }

        /// <summary>
        /// Matches the canonical spellings case-insensitively: "row" becomes Row, and null, empty
        /// or any other text becomes Manual.
        /// </summary>
        public static string NormalizePaneLookupTrigger(string value)
        {
            if (string.Equals(value, "Cell", StringComparison.OrdinalIgnoreCase))
            {
                return "Cell";
            }

            if (string.Equals(value, "Row", StringComparison.OrdinalIgnoreCase))
            {
                return "Row";
            }

            return "Manual";
        }
    }
}
