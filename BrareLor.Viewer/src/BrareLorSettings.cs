/*
 * Persists the viewer's options as key=value lines in a settings.ini file under the user's
 * application data folder, and rebuilds them from that file. Load starts from the property
 * defaults and feeds each line through Apply, which parses, clamps or normalizes the value before
 * storing it; unknown keys are ignored. Save writes every known option in a fixed order, with
 * numbers clamped and choices normalized. It then appends the indexed Profile and Connection list
 * entries and any foreign lines already in the file, so keys written by other code survive a save.
 * The static Normalize and Resolve helpers are shared by loading, saving and callers that display
 * ribbon labels or pick the pane trigger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BrareLor.Viewer {
    internal sealed class BrareLorSettings {
        /// <summary>
        /// Bounds applied by Clamp in both Apply and Save, so a width of 1000 in the file loads and
        /// saves as 900, and 100 becomes 320.
        /// </summary>
        public const int MinPaneWidth = 320;
        public const int MaxPaneWidth = 900;
        public const int MinPaneHeight = 120;
        public const int MaxPaneHeight = 600;
        public const int MinTableVisibleWidth = 220;
        public const int MaxPaneTableLeftOffset = 1600;
        /// <summary>
        /// Home tab labels longer than this are cut by NormalizeHomeTabLabel.
        /// </summary>
        public const int MaxHomeTabLabelLength = 64;
        /// <summary>
        /// Used by ResolveHomeTabGroupLabel when the stored group label is empty.
        /// </summary>
        public const string DefaultHomeTabGroupLabel = "Caldebex";

        /// <summary>
        /// Computed on each access from the current user's roaming application data folder plus a
        /// fixed subfolder; Save creates it before writing.
        /// </summary>
        public static string SettingsDirectory {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BrareLorPro");
            }
        }

        public static string SettingsPath {
            get {
                return Path.Combine(SettingsDirectory, "settings.ini");
            }
        }

        /// <summary>
        /// Defaults below are what Load returns when the file or a key is missing, or a value fails
        /// to parse.
        /// </summary>
        public string ActiveConnectionName { get; set; } = "Default";
        public string DataSourceKind { get; set; } = "MySQL";
        public string ConnectionHost { get; set; } = string.Empty;
        /// <summary>
        /// Apply switches this to 3050 when DataSourceKind is Firebird and the port is still 3306.
        /// </summary>
        public int ConnectionPort { get; set; } = 3306;
        public string ConnectionDatabase { get; set; } = string.Empty;
        public string ConnectionUser { get; set; } = string.Empty;
        public string ConnectionPassword { get; set; } = string.Empty;
        public string ConnectionCharset { get; set; } = "utf8mb4";
        public bool ConnectionWindowsAuth { get; set; } = false;
        public bool ConnectionTrustCertificate { get; set; } = false;
        public string LookupTable { get; set; } = string.Empty;
        public string LookupSearchColumn { get; set; } = string.Empty;
        public string LookupDisplayColumns { get; set; } = "*";
        public string LookupSortColumns { get; set; } = string.Empty;
        public string LookupColumnLabels { get; set; } = string.Empty;
        /// <summary>
        /// Filled by Apply from indexed Profile keys and written back by Save as Profile0, Profile1
        /// and so on.
        /// </summary>
        public List<LookupProfileEntry> Profiles { get; set; } = new List<LookupProfileEntry>();
        public string ActiveProfile { get; set; } = string.Empty;
        /// <summary>
        /// Filled by Apply from Connection.N keys, in file order.
        /// </summary>
        public List<ConnectionEntry> Connections { get; set; } = new List<ConnectionEntry>();
        public string LookupQueryMode { get; set; } = "Simple";
        public string LookupQueryText { get; set; } = string.Empty;
        public string LookupMatchMode { get; set; } = "Exact";
        public int LookupLimit { get; set; } = 50;
        public int CommandTimeoutSeconds { get; set; } = 8;
        public bool ViewerKeepOnTop { get; set; } = true;
        public bool ViewerRestorePosition { get; set; } = true;
        public bool ViewerSaveColumnWidths { get; set; } = true;
        public string ViewerColumnWidths { get; set; } = string.Empty;
        public bool ViewerOpenEmptyWindow { get; set; } = false;
        public bool ShowContextMenuItem { get; set; } = true;
        public bool ShowLookupOnHomeTab { get; set; } = true;
        public string HomeTabLookupLabel { get; set; } = string.Empty;
        public string HomeTabGroupLabel { get; set; } = string.Empty;
        public bool EnableF3Shortcut { get; set; } = false;
        public bool HighlightSelectedCell { get; set; } = false;
        public bool UseTaskPane { get; set; } = true;
        /// <summary>
        /// Derived entirely from PaneLookupTrigger and has no storage of its own: true for Row or
        /// Cell, false for Manual or any unknown text. Setting true always selects Row, so a Cell
        /// trigger becomes Row if this is set to true.
        /// </summary>
        public bool PaneFollowSelection {
            get {
                return !IsManualPaneLookup(PaneLookupTrigger);
            }
            set {
                PaneLookupTrigger = value ? "Row" : "Manual";
            }
        }

        /// <summary>
        /// Holds Manual, Row or Cell once normalized by Apply or Save; a direct assignment is
        /// stored as given.
        /// </summary>
        public string PaneLookupTrigger { get; set; } = "Manual";

        public int PaneWidth { get; set; } = 420;
        public string PaneDock { get; set; } = "Right";
        public int PaneHeight { get; set; } = 240;
        public int PaneTableLeftOffset { get; set; } = 0;
        public bool ReadOnlyMode { get; set; } = true;
        public bool ProtectSecrets { get; set; } = true;
        public bool RequireLicenseForLookup { get; set; } = true;
        /// <summary>
        /// Null means no saved window geometry; the value is written as an empty string and read
        /// back as null.
        /// </summary>
        public double? ViewerLeft { get; set; }
        public double? ViewerTop { get; set; }
        public double? ViewerWidth { get; set; }
        public double? ViewerHeight { get; set; }

        /// <summary>
        /// Returns a fresh instance, so the Profiles and Connections lists start empty and each
        /// entry line appends to them. A scalar key that appears twice ends with the later line's
        /// value.
        /// </summary>
        public static BrareLorSettings Load() {
            BrareLorSettings settings = new BrareLorSettings();
            // A missing file is not an error; the caller gets all defaults.
            if (!File.Exists(SettingsPath)) {
                return settings;
            }

            string[] lines = File.ReadAllLines(SettingsPath);
            foreach (string rawLine in lines) {
                // Splits at the first '=', so a value may itself contain '='. Lines with no '=' or
                // an empty key (separator at 0), such as blank lines, are skipped.
                int separator = rawLine.IndexOf('=');
                if (separator <= 0) {
                    continue;
                }

                // Both parts are trimmed, so "PaneWidth = 500" loads as key PaneWidth and value
                // 500.
                string key = rawLine.Substring(0, separator).Trim();
                string value = rawLine.Substring(separator + 1).Trim();
                settings.Apply(key, value);
            }

            return settings;
        }

        public void Save() {
            // Creates the folder on first save; this does nothing if the folder already exists.
            Directory.CreateDirectory(SettingsDirectory);
            // Order matters for reloading. DataSourceKind comes before ConnectionPort, so a saved
            // port overrides the Firebird 3050 default. PaneFollowSelection comes before
            // PaneLookupTrigger, so a saved Cell trigger is not lost: loading first sets Row, then
            // Cell.
            List<string> lines = new List<string>(new[] {
                "ActiveConnectionName=" + (ActiveConnectionName ?? "Default"),
                "DataSourceKind=" + NormalizeChoice(DataSourceKind, "MySQL"),
                "ConnectionHost=" + (ConnectionHost ?? string.Empty),
                "ConnectionPort=" + BrareLor.Core.FrameworkPolyfills.Clamp(ConnectionPort, 1, 65535).ToString(),
                "ConnectionDatabase=" + (ConnectionDatabase ?? string.Empty),
                "ConnectionUser=" + (ConnectionUser ?? string.Empty),
                "ConnectionPassword=" + SettingsSecret.Protect(ConnectionPassword),
                "ConnectionCharset=" + (ConnectionCharset ?? string.Empty),
                "ConnectionWindowsAuth=" + ConnectionWindowsAuth.ToString(),
                "ConnectionTrustCertificate=" + ConnectionTrustCertificate.ToString(),
                "LookupTable=" + (LookupTable ?? string.Empty),
                "LookupSearchColumn=" + (LookupSearchColumn ?? string.Empty),
                "LookupDisplayColumns=" + (LookupDisplayColumns ?? "*"),
                "LookupSortColumns=" + (LookupSortColumns ?? string.Empty),
                "LookupColumnLabels=" + (LookupColumnLabels ?? string.Empty),
                "LookupQueryMode=" + NormalizeChoice(LookupQueryMode, "Simple"),
                "LookupQueryText=" + SettingsSecret.EncodeMultiline(LookupQueryText),
                "LookupMatchMode=" + NormalizeChoice(LookupMatchMode, "Exact"),
                "LookupLimit=" + BrareLor.Core.FrameworkPolyfills.Clamp(LookupLimit, 1, 500).ToString(),
                "CommandTimeoutSeconds=" + BrareLor.Core.FrameworkPolyfills.Clamp(CommandTimeoutSeconds, 1, 120).ToString(),
                "ViewerKeepOnTop=" + ViewerKeepOnTop.ToString(),
                "ViewerRestorePosition=" + ViewerRestorePosition.ToString(),
                "ViewerSaveColumnWidths=" + ViewerSaveColumnWidths.ToString(),
                "ViewerColumnWidths=" + (ViewerColumnWidths ?? string.Empty),
                "ViewerOpenEmptyWindow=" + ViewerOpenEmptyWindow.ToString(),
                "ShowContextMenuItem=" + ShowContextMenuItem.ToString(),
                "ShowLookupOnHomeTab=" + ShowLookupOnHomeTab.ToString(),
                "HomeTabLookupLabel=" + NormalizeHomeTabLabel(HomeTabLookupLabel),
                "HomeTabGroupLabel=" + NormalizeHomeTabLabel(HomeTabGroupLabel),
                "EnableF3Shortcut=" + EnableF3Shortcut.ToString(),
                "HighlightSelectedCell=" + HighlightSelectedCell.ToString(),
                "UseTaskPane=" + UseTaskPane.ToString(),
                "PaneFollowSelection=" + PaneFollowSelection.ToString(),
                "PaneLookupTrigger=" + NormalizePaneLookupTrigger(PaneLookupTrigger),
                "PaneWidth=" + BrareLor.Core.FrameworkPolyfills.Clamp(PaneWidth, MinPaneWidth, MaxPaneWidth).ToString(),
                "PaneDock=" + NormalizeChoice(PaneDock, "Right"),
                "PaneHeight=" + BrareLor.Core.FrameworkPolyfills.Clamp(PaneHeight, MinPaneHeight, MaxPaneHeight).ToString(),
                "PaneTableLeftOffset=" + BrareLor.Core.FrameworkPolyfills.Clamp(PaneTableLeftOffset, 0, MaxPaneTableLeftOffset).ToString(),
                "ReadOnlyMode=" + ReadOnlyMode.ToString(),
                "ProtectSecrets=" + ProtectSecrets.ToString(),
                "RequireLicenseForLookup=" + RequireLicenseForLookup.ToString(),
                "ViewerLeft=" + FormatNullableDouble(ViewerLeft),
                "ViewerTop=" + FormatNullableDouble(ViewerTop),
                "ViewerWidth=" + FormatNullableDouble(ViewerWidth),
                "ViewerHeight=" + FormatNullableDouble(ViewerHeight)});
            // The index is the position in the list, so null or nameless entries leave gaps
            // (Profile0, Profile2). Apply ignores the number, so gaps are harmless.
            if (Profiles != null) {
                for (int i = 0; i < Profiles.Count; ++i) {
                    LookupProfileEntry entry = Profiles[i];
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.Name)) {
                        lines.Add("Profile" + i.ToString(CultureInfo.InvariantCulture) + "=" + entry.Encode());
                    }
                }
            }
            // Written after the profile lines. Apply matches this exact key before its Profile
            // prefix branch, so it is never decoded as a profile.
            lines.Add("ProfileActive=" + (ActiveProfile ?? string.Empty));
            if (Connections != null) {
                for (int i = 0; i < Connections.Count; ++i) {
                    ConnectionEntry entry = Connections[i];
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.Name)) {
                        lines.Add("Connection." + i.ToString(CultureInfo.InvariantCulture) + "=" + entry.Encode());
                    }
                }
            }

            // Keep lines this class does not write rather than wiping them.
            lines.AddRange(PreservedLines(ReadExistingLines(), lines));
            // Every line is assembled before this single write call, so the file is written once
            // per save.
            BrareLor.ExcelAddIn.SettingsFileWriter.Write(SettingsPath, lines);
        }

        /// <summary>
        /// Returns an empty sequence when the file is missing or an IOException occurs while
        /// reading. In that case no foreign lines are carried over into the save.
        /// </summary>
        private static IEnumerable<string> ReadExistingLines() {
            try {
                return File.Exists(SettingsPath) ? File.ReadAllLines(SettingsPath) : Array.Empty<string>();
            } catch (IOException) {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns existing lines whose key is neither written now nor a Profile or Connection.
        /// list entry, keeping their original text and order. Keys compare case-insensitively.
        /// Example: existing "theme=dark", "PaneWidth=500" and "Profile3=..." with written
        /// "PaneWidth=420" keep only "theme=dark". Lines without a key are dropped.
        /// </summary>
        internal static List<string> PreservedLines(IEnumerable<string> existing, IEnumerable<string> written) {
            HashSet<string> ownedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in written) {
                int separator = line.IndexOf('=');
                if (separator > 0) {
                    ownedKeys.Add(line.Substring(0, separator).Trim());
                }
            }
            List<string> preserved = new List<string>();
            foreach (string line in existing) {
                int separator = line.IndexOf('=');
                if (separator <= 0) {
                    continue;
                }
                string key = line.Substring(0, separator).Trim();
                // List keys are excluded even when not rewritten. If the file had Profile0 to
                // Profile3 and only two profiles remain, Profile2 and Profile3 disappear rather
                // than being reloaded as stale entries.
                if (ownedKeys.Contains(key) || IsViewerOwnedList(key)) {
                    continue;
                }
                preserved.Add(line);
            }
            return preserved;
        }

        /// <summary>
        /// The bare Profile prefix also matches ProfileActive and any other key starting with
        /// Profile, matching how Apply treats that prefix.
        /// </summary>
        private static bool IsViewerOwnedList(string key) {
            return key.StartsWith("Profile", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("Connection.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears the saved geometry and turns off restore. The next Save writes empty values,
        /// which load back as null.
        /// </summary>
        public void ResetViewerPosition() {
            ViewerRestorePosition = false;
            ViewerLeft = null;
            ViewerTop = null;
            ViewerWidth = null;
            ViewerHeight = null;
        }

        /// <summary>
        /// One branch per known key, compared case-insensitively; unmatched keys are ignored.
        /// Branch order matters for the prefix tests: ProfileActive must be matched before the
        /// Profile prefix, or it would be decoded as a profile.
        /// </summary>
        private void Apply(string key, string value) {
            if (String.Equals(key, "ActiveConnectionName", StringComparison.OrdinalIgnoreCase)) {
                // A blank value keeps the current value instead of clearing it; the same pattern
                // is used for DataSourceKind, LookupQueryMode, LookupMatchMode and PaneDock.
                ActiveConnectionName = String.IsNullOrWhiteSpace(value) ? ActiveConnectionName : value;
            } else if (String.Equals(key, "DataSourceKind", StringComparison.OrdinalIgnoreCase)) {
                DataSourceKind = String.IsNullOrWhiteSpace(value) ? DataSourceKind : value;
                // Only a port still at the MySQL default is switched. A ConnectionPort line later
                // in the file is applied afterwards and overrides it.
                if (String.Equals(DataSourceKind, "Firebird", StringComparison.OrdinalIgnoreCase) && ConnectionPort == 3306) {
                    ConnectionPort = 3050;
                }
            } else if (String.Equals(key, "ConnectionHost", StringComparison.OrdinalIgnoreCase)) {
                ConnectionHost = value;
            } else if (String.Equals(key, "ConnectionPort", StringComparison.OrdinalIgnoreCase)) {
                int parsed;
                // Invariant culture, so the file reads the same on any locale. Unparseable text
                // leaves the current value, and out-of-range values are clamped: 70000 loads as
                // 65535.
                if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) {
                    ConnectionPort = BrareLor.Core.FrameworkPolyfills.Clamp(parsed, 1, 65535);
                }
            } else if (String.Equals(key, "ConnectionDatabase", StringComparison.OrdinalIgnoreCase)) {
                ConnectionDatabase = value;
            } else if (String.Equals(key, "ConnectionUser", StringComparison.OrdinalIgnoreCase)) {
                ConnectionUser = value;
            } else if (String.Equals(key, "ConnectionPassword", StringComparison.OrdinalIgnoreCase)) {
                // The stored text goes through SettingsSecret, mirroring the Protect call in Save.
                ConnectionPassword = SettingsSecret.Unprotect(value);
            } else if (String.Equals(key, "ConnectionWindowsAuth", StringComparison.OrdinalIgnoreCase)) {
                // Unlike the TryParse branches below, any text other than "True" in any casing
                // sets this to false. Bad input therefore clears the flag instead of keeping the
                // default.
                ConnectionWindowsAuth = String.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
            } else if (String.Equals(key, "ConnectionTrustCertificate", StringComparison.OrdinalIgnoreCase)) {
                ConnectionTrustCertificate = String.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
            } else if (String.Equals(key, "ConnectionCharset", StringComparison.OrdinalIgnoreCase)) {
                ConnectionCharset = value;
            } else if (String.Equals(key, "LookupTable", StringComparison.OrdinalIgnoreCase)) {
                LookupTable = value;
            } else if (String.Equals(key, "LookupSearchColumn", StringComparison.OrdinalIgnoreCase)) {
                LookupSearchColumn = value;
            } else if (String.Equals(key, "LookupDisplayColumns", StringComparison.OrdinalIgnoreCase)) {
                // A blank value falls back to "*" rather than keeping an earlier value.
                LookupDisplayColumns = String.IsNullOrWhiteSpace(value) ? "*" : value;
            } else if (String.Equals(key, "LookupSortColumns", StringComparison.OrdinalIgnoreCase)) {
                LookupSortColumns = value ?? string.Empty;
            } else if (String.Equals(key, "LookupColumnLabels", StringComparison.OrdinalIgnoreCase)) {
                LookupColumnLabels = value ?? string.Empty;
            } else if (String.Equals(key, "ProfileActive", StringComparison.OrdinalIgnoreCase)) {
                ActiveProfile = value ?? string.Empty;
            } else if (key.StartsWith("Connection.", StringComparison.OrdinalIgnoreCase)) {
                ConnectionEntry parsedConnection = ConnectionEntry.Decode(value);
                if (!String.IsNullOrWhiteSpace(parsedConnection.Name)) {
                    Connections.Add(parsedConnection);
                }
            } else if (key.StartsWith("Profile", StringComparison.OrdinalIgnoreCase)) {
                LookupProfileEntry parsedProfile = LookupProfileEntry.Decode(value);
                if (!String.IsNullOrWhiteSpace(parsedProfile.Name)) {
                    Profiles.Add(parsedProfile);
                }
            } else if (String.Equals(key, "LookupQueryMode", StringComparison.OrdinalIgnoreCase)) {
                LookupQueryMode = String.IsNullOrWhiteSpace(value) ? LookupQueryMode : value;
            } else if (String.Equals(key, "LookupQueryText", StringComparison.OrdinalIgnoreCase)) {
                // Mirrors EncodeMultiline in Save, which keeps the query on a single key=value
                // line.
                LookupQueryText = SettingsSecret.DecodeMultiline(value);
            } else if (String.Equals(key, "LookupMatchMode", StringComparison.OrdinalIgnoreCase)) {
                LookupMatchMode = String.IsNullOrWhiteSpace(value) ? LookupMatchMode : value;
            } else if (String.Equals(key, "LookupLimit", StringComparison.OrdinalIgnoreCase)) {
                int parsed;
                if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) {
                    // Example: LookupLimit=0 loads as 1 and LookupLimit=1000 as 500; Save applies
                    // the same bounds.
                    LookupLimit = BrareLor.Core.FrameworkPolyfills.Clamp(parsed, 1, 500);
                }
            } else if (String.Equals(key, "CommandTimeoutSeconds", StringComparison.OrdinalIgnoreCase)) {
                int parsed;
                if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) {
                    CommandTimeoutSeconds = BrareLor.Core.FrameworkPolyfills.Clamp(parsed, 1, 120);
                }
            } else if (String.Equals(key, "ViewerKeepOnTop", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                // Boolean.TryParse accepts "true" or "false" in any case; anything else keeps the
                // current value.
                if (Boolean.TryParse(value, out parsed)) {
                    ViewerKeepOnTop = parsed;
                }
            } else if (String.Equals(key, "ViewerRestorePosition", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    ViewerRestorePosition = parsed;
                }
            } else if (String.Equals(key, "ViewerColumnWidths", StringComparison.OrdinalIgnoreCase)) {
                ViewerColumnWidths = value;
            } else if (String.Equals(key, "ViewerSaveColumnWidths", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    ViewerSaveColumnWidths = parsed;
                }
            } else if (String.Equals(key, "ViewerOpenEmptyWindow", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    ViewerOpenEmptyWindow = parsed;
                }
            } else if (String.Equals(key, "ShowContextMenuItem", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    ShowContextMenuItem = parsed;
                }
            } else if (String.Equals(key, "HomeTabGroupLabel", StringComparison.OrdinalIgnoreCase)) {
                // Stored normalized but possibly empty; the default label is supplied only by the
                // Resolve methods.
                HomeTabGroupLabel = NormalizeHomeTabLabel(value);
            } else if (String.Equals(key, "HomeTabLookupLabel", StringComparison.OrdinalIgnoreCase)) {
                HomeTabLookupLabel = NormalizeHomeTabLabel(value);
            } else if (String.Equals(key, "ShowLookupOnHomeTab", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    ShowLookupOnHomeTab = parsed;
                }
            } else if (String.Equals(key, "EnableF3Shortcut", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    EnableF3Shortcut = parsed;
                }
            } else if (String.Equals(key, "HighlightSelectedCell", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    HighlightSelectedCell = parsed;
                }
            } else if (String.Equals(key, "UseTaskPane", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    UseTaskPane = parsed;
                }
            } else if (String.Equals(key, "PaneFollowSelection", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    // Kept for files that carry only PaneFollowSelection; a PaneLookupTrigger line
                    // later in the file overrides the result.
                    PaneLookupTrigger = parsed ? "Row" : "Manual";
                }
            } else if (String.Equals(key, "PaneLookupTrigger", StringComparison.OrdinalIgnoreCase)) {
                // Unknown text becomes Manual rather than keeping the previous trigger.
                PaneLookupTrigger = NormalizePaneLookupTrigger(value);
            } else if (String.Equals(key, "PaneWidth", StringComparison.OrdinalIgnoreCase)) {
                int parsed;
                if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) {
                    PaneWidth = BrareLor.Core.FrameworkPolyfills.Clamp(parsed, MinPaneWidth, MaxPaneWidth);
                }
            } else if (String.Equals(key, "PaneDock", StringComparison.OrdinalIgnoreCase)) {
                PaneDock = String.IsNullOrWhiteSpace(value) ? PaneDock : value;
            } else if (String.Equals(key, "PaneHeight", StringComparison.OrdinalIgnoreCase)) {
                int parsed;
                if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) {
                    PaneHeight = BrareLor.Core.FrameworkPolyfills.Clamp(parsed, MinPaneHeight, MaxPaneHeight);
                }
            } else if (String.Equals(key, "PaneTableLeftOffset", StringComparison.OrdinalIgnoreCase)) {
                int parsed;
                if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) {
                    PaneTableLeftOffset = BrareLor.Core.FrameworkPolyfills.Clamp(parsed, 0, MaxPaneTableLeftOffset);
                }
            } else if (String.Equals(key, "ReadOnlyMode", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    ReadOnlyMode = parsed;
                }
            } else if (String.Equals(key, "ProtectSecrets", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    ProtectSecrets = parsed;
                }
            } else if (String.Equals(key, "RequireLicenseForLookup", StringComparison.OrdinalIgnoreCase)) {
                bool parsed;
                if (Boolean.TryParse(value, out parsed)) {
                    RequireLicenseForLookup = parsed;
                }
            } else if (String.Equals(key, "ViewerLeft", StringComparison.OrdinalIgnoreCase)) {
                // An empty or malformed value yields null, which clears any geometry set by an
                // earlier line.
                ViewerLeft = ParseNullableDouble(value);
            } else if (String.Equals(key, "ViewerTop", StringComparison.OrdinalIgnoreCase)) {
                ViewerTop = ParseNullableDouble(value);
            } else if (String.Equals(key, "ViewerWidth", StringComparison.OrdinalIgnoreCase)) {
                ViewerWidth = ParseNullableDouble(value);
            } else if (String.Equals(key, "ViewerHeight", StringComparison.OrdinalIgnoreCase)) {
                ViewerHeight = ParseNullableDouble(value);
            }
        }

        private static double? ParseNullableDouble(string value) {
            double parsed;
            // Invariant culture with thousands separators allowed, so "1,024.5" parses as 1024.5.
            // Null or empty text fails and returns null.
            if (!Double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsed)) {
                return null;
            }
            return parsed;
        }

        private static string FormatNullableDouble(double? value) {
            if (!value.HasValue) {
                return string.Empty;
            }
            // Invariant culture keeps the decimal point as '.', which ParseNullableDouble expects
            // when reading.
            return value.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns null or whitespace into an empty string and replaces each control character, such
        /// as a tab or newline, with a space. It then trims, cuts to 64 characters and trims again
        /// so the cut does not leave a trailing space. Example: a 70-character label keeps its
        /// first 64 characters.
        /// </summary>
        public static string NormalizeHomeTabLabel(string value) {
            if (String.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }

            var normalized = new System.Text.StringBuilder(value.Length);
            foreach (char ch in value) {
                normalized.Append(Char.IsControl(ch) ? ' ' : ch);
            }
            string trimmed = normalized.ToString().Trim();
            if (trimmed.Length <= MaxHomeTabLabelLength) {
                return trimmed;
            }

            return trimmed.Substring(0, MaxHomeTabLabelLength).Trim();
        }

        /// <summary>
        /// An empty result after normalization falls back to the default group label.
        /// </summary>
        public static string ResolveHomeTabGroupLabel(string value) {
            string normalized = NormalizeHomeTabLabel(value);
            return normalized.Length == 0 ? DefaultHomeTabGroupLabel : normalized;
        }

        /// <summary>
        /// Same rule as the group label, with "Lookup" as the fallback.
        /// </summary>
        public static string ResolveHomeTabLabel(string value) {
            string normalized = NormalizeHomeTabLabel(value);
            return normalized.Length == 0 ? "Lookup" : normalized;
        }

        /// <summary>
        /// Only trims and replaces blanks; the value is not checked against a known set, so any
        /// non-blank text is saved as given.
        /// </summary>
        private static string NormalizeChoice(string value, string fallback) {
            return String.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// True for null, Manual or any unrecognized text, since normalization maps all of these to
        /// Manual.
        /// </summary>
        public static bool IsManualPaneLookup(string value) {
            return String.Equals(
                NormalizePaneLookupTrigger(value),
                "Manual",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matching is case-insensitive but exact: "row" gives "Row", while " Row" with a space
        /// gives "Manual". Load trims values before they reach this method.
        /// </summary>
        public static string NormalizePaneLookupTrigger(string value) {
            if (String.Equals(value, "Cell", StringComparison.OrdinalIgnoreCase)) {
                return "Cell";
            }
            if (String.Equals(value, "Row", StringComparison.OrdinalIgnoreCase)) {
                return "Row";
            }
            return "Manual";
        }
    }
}
