namespace BrareLor.Core;

/// <summary>
/// Decides whether value lookups are allowed under the current license (a trial or a valid
/// license). The check is offline and purely local.
/// </summary>
public static class LicenseAccess
{
    /// <summary>
    /// Returns an empty string when a license that can look up values is in force, or a short
    /// human readable reason when access should be denied.
    /// </summary>
    /// <param name="readState">Reads the current <see cref="LicenseState"/>.</param>
    public static string Check(Func<LicenseState> readState)
    {
        try
        {
            LicenseState state = readState();
            // Only Trial and Licensed statuses pass; every other status is denied.
            if (state.IsUsable)
                return string.Empty;
            // An empty string means allowed, so a denial always carries non-empty text.
            return string.IsNullOrWhiteSpace(state.Message)
                ? "A license is required to look up values."
                : state.Message;
        }
        catch (Exception)
        {
            // Fail closed: never allow lookups when the license cannot be verified.
            return "Cannot verify the license. Open License to check or activate it.";
        }
    }
}
