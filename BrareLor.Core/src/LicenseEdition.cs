namespace BrareLor.Core;

/// <summary>
/// The kind of license a key grants. The numbers are written into the signed key payload.
/// </summary>
public enum LicenseEdition
{
    SingleSeat = 1,
    SiteLicense = 2,
    Site = SiteLicense,
}
