namespace BrareLor.Core;

/// <summary>
/// A resolved snapshot of the local license.
/// </summary>
public sealed record LicenseState(
    LicenseStatus Status,
    LicenseEdition Edition,
    string Customer,
    DateTime? ExpiresOnUtc,
    int DaysRemaining,
    /// <summary>A short human readable reason shown in the UI.</summary>
    string Message)
{
    /// <summary>True when lookups are allowed (trial in progress, or valid licensed).</summary>
    public bool IsUsable => Status is LicenseStatus.Trial or LicenseStatus.Licensed;

    /// <summary>
    /// Covers expired trials too, unlike IsUsable.
    /// </summary>
    public bool IsTrial => Status is LicenseStatus.Trial or LicenseStatus.TrialExpired;
}
