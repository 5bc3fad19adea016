using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BrareLor.Viewer
{
    public enum UpdateCheckStatus
    {
        UpToDate,
        UpdateAvailable,
        /// <summary>The server could not be reached or sent no readable version.</summary>
        Failed,
    }

    internal sealed class UpdateCheckResult
    {
        public UpdateCheckStatus Status { get; set; }
        public Version InstalledVersion { get; set; }
        public Version LatestVersion { get; set; }
        public string DownloadUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// Asks caldebex.com for the latest published version. The answer is plain text of key=value
    /// lines, "version=1.4.0" and "download=https://...".
    /// </summary>
    internal static class UpdateCheck
    {
        public const string DefaultAddress = "https://caldebex.com/brarelor/latest-version.txt";

        /// <summary>
        /// The environment variable BRARELOR_UPDATE_URL replaces the vendor's address, so a test
        /// can point the check at a server of its own.
        /// </summary>
        public static string Address
        {
            get
            {
                string address = Environment.GetEnvironmentVariable("BRARELOR_UPDATE_URL");
                return string.IsNullOrWhiteSpace(address) ? DefaultAddress : address.Trim();
            }
        }

        /// <summary>
        /// Never throws: an unreachable server, an error reply or a document without a version
        /// and download address all come back as Failed.
        /// </summary>
        public static async Task<UpdateCheckResult> RunAsync(Version installed)
        {
            UpdateCheckResult result = new UpdateCheckResult { Status = UpdateCheckStatus.Failed, InstalledVersion = installed };
            try
            {
                string document;
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    document = await client.GetStringAsync(Address).ConfigureAwait(false);
                }

                Version latest = null;
                foreach (string line in document.Split('\n'))
                {
                    int equals = line.IndexOf('=');
                    if (equals <= 0) continue;
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    if (string.Equals(key, "version", StringComparison.OrdinalIgnoreCase)) Version.TryParse(value, out latest);
                    else if (string.Equals(key, "download", StringComparison.OrdinalIgnoreCase)) result.DownloadUrl = value;
                }
                if (latest == null || result.DownloadUrl.Length == 0) return result;

                result.LatestVersion = latest;
                // Missing parts count as 0, so "1.4" equals the assembly's 1.4.0.0.
                result.Status = Full(latest) > Full(installed) ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(LogLevel.Warning, "Update check at " + Address + " failed: " + ex.Message);
            }
            return result;
        }

        private static Version Full(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }
    }
}
