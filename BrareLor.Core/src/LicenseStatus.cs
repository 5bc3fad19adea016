namespace BrareLor.Core;

/// <summary>
/// The state of the local license. Spellings of one meaning share one value.
/// </summary>
public enum LicenseStatus
{
    Unknown,
    Trial,
    TrialExpired,
    Licensed,
    Active = Licensed,
    Valid = Licensed,
    ExpiringSoon,
    Expired,
    LicenseExpired = Expired,
    HardwareMismatch,
    InvalidLicense,
}
