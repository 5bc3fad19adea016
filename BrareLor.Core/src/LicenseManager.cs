using System.Globalization;
using System.Text;

namespace BrareLor.Core;

/// <summary>
/// Resolves the local license from the settings directory: an activated key when one is stored,
/// otherwise the trial that started on this machine's first use. The check is offline.
/// </summary>
public sealed class LicenseManager
{
    public const int TrialDays = 30;
    private const string KeyFileName = "license.key";
    private const string TrialFileName = "trial.dat";

    /// <summary>
    /// The product's public key. License keys are valid only when signed with its private half.
    /// </summary>
    private static readonly byte[] ProductPublicKey =
    [
        0x12, 0x24, 0xBB, 0xD3, 0x85, 0x14, 0x50, 0xF9, 0x8A, 0x05, 0x71, 0x2C, 0x2E, 0x01, 0xA2, 0x75,
        0xC9, 0x4F, 0x18, 0xB1, 0x20, 0xE3, 0x3A, 0x71, 0xBC, 0x96, 0x7C, 0xA3, 0xF4, 0xD4, 0x7C, 0x94,
    ];

    private readonly string _settingsDirectory;
    private readonly byte[] _publicKey;
    private readonly Func<DateTime> _utcNow;
    private readonly string? _hardwareId;
    private readonly bool _startTrial;

    /// <param name="settingsDirectory">Folder that holds the stored key and the trial start.</param>
    /// <param name="publicKey">Key that signs license keys; null uses the product's key.</param>
    /// <param name="utcNow">Clock; null uses <see cref="DateTime.UtcNow"/>.</param>
    /// <param name="hardwareId">This machine's id; null uses <see cref="HardwareId.Current"/>.</param>
    /// <param name="startTrial">
    /// True where first use begins (the add-in's gate, the result window's lookup, the license
    /// window and the settings page): with no trial on record, the trial is started and recorded.
    /// False only reads, so a machine with no trial reads as not activated.
    /// </param>
    public LicenseManager(
        string settingsDirectory,
        byte[]? publicKey = null,
        Func<DateTime>? utcNow = null,
        string? hardwareId = null,
        bool startTrial = false)
    {
        GuardArg.ThrowIfNull(settingsDirectory);
        _settingsDirectory = settingsDirectory;
        _publicKey = publicKey ?? ProductPublicKey;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _hardwareId = hardwareId;
        _startTrial = startTrial;
    }

    private string KeyPath => Path.Combine(_settingsDirectory, KeyFileName);

    private string TrialPath => Path.Combine(_settingsDirectory, TrialFileName);

    /// <summary>The stored key's state when a key was activated, otherwise the trial's.</summary>
    public LicenseState GetState()
    {
        if (File.Exists(KeyPath))
            return Evaluate(File.ReadAllText(KeyPath));
        return GetTrialState();
    }

    /// <summary>
    /// Checks a pasted key and stores it only when it is valid for this machine; returns the
    /// key's state, whose Message tells why a refused key was refused.
    /// </summary>
    public LicenseState Activate(string key)
    {
        LicenseState state = Evaluate(key);
        if (state.Status == LicenseStatus.Licensed)
        {
            Directory.CreateDirectory(_settingsDirectory);
            File.WriteAllText(KeyPath, key.Trim());
        }
        return state;
    }

    private LicenseState Evaluate(string key)
    {
        if (!LicenseKey.TryDecode(key, out string payload, out byte[] signature) ||
            !Ed25519.Verify(Encoding.UTF8.GetBytes(payload), signature, _publicKey) ||
            !LicenseKey.TryParsePayload(payload, out LicenseKey? license))
            return new LicenseState(LicenseStatus.InvalidLicense, default, string.Empty, null, 0, "Invalid license.");

        if (license!.IsBoundToMachine && !string.Equals(license.HardwareId, _hardwareId ?? HardwareId.Current, StringComparison.Ordinal))
            return new LicenseState(LicenseStatus.HardwareMismatch, license.Edition, license.Customer, license.ExpiresOnUtc, 0, "License belongs to another computer.");

        if (license.ExpiresOnUtc == null)
            return new LicenseState(LicenseStatus.Licensed, license.Edition, license.Customer, null, 0, "Licensed");

        // The expiry is a UTC date: the license lapses at the start of that day.
        int days = (license.ExpiresOnUtc.Value.Date - _utcNow().Date).Days;
        return days > 0
            ? new LicenseState(LicenseStatus.Licensed, license.Edition, license.Customer, license.ExpiresOnUtc, days, "Licensed")
            : new LicenseState(LicenseStatus.Expired, license.Edition, license.Customer, license.ExpiresOnUtc, 0, "License expired.");
    }

    private LicenseState GetTrialState()
    {
        DateTime now = _utcNow();
        DateTime start;
        if (File.Exists(TrialPath))
        {
            // An unreadable record counts as an expired trial, never as a new one.
            if (!DateTime.TryParse(File.ReadAllText(TrialPath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out start))
                return new LicenseState(LicenseStatus.TrialExpired, default, string.Empty, null, 0, "Trial expired.");
        }
        else if (_startTrial)
        {
            start = now;
            Directory.CreateDirectory(_settingsDirectory);
            File.WriteAllText(TrialPath, start.ToString("o", CultureInfo.InvariantCulture));
        }
        else
        {
            return new LicenseState(LicenseStatus.Unknown, default, string.Empty, null, 0, "Not activated.");
        }

        DateTime end = DateTime.SpecifyKind(start.AddDays(TrialDays), DateTimeKind.Utc);
        int days = (int)Math.Ceiling((end - now).TotalDays);
        return days > 0
            ? new LicenseState(LicenseStatus.Trial, default, string.Empty, end, days, string.Format(CultureInfo.InvariantCulture, days == 1 ? "Trial - {0} day left" : "Trial - {0} days left", days))
            : new LicenseState(LicenseStatus.TrialExpired, default, string.Empty, end, 0, "Trial expired.");
    }
}
