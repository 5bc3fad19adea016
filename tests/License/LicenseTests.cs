/*
 * Drives LicenseManager through trial, activation and refusal cases with a frozen clock, one
 * machine id and a key pair made once for the class. xUnit builds a new instance for each test, so
 * each test gets its own _dir, which the managers read and write and Dispose deletes. State
 * recorded by one Manager call is therefore seen by the next Manager in the same test. Key signs
 * payloads with the private Seed, and the manager checks them with PublicKey only.
 */
using System.Text;
using BrareLor.Core;
using Xunit;

namespace BrareLor.Tests.License;

public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// Every manager reports this hardware id, so keys issued for Machine match it.
    /// </summary>
    private const string Machine = "ABCDE12345FGHJK67890MNPQR";
    /// <summary>
    /// A fixed UTC instant keeps day counts exact. Now.Date is its midnight, which the expiry tests
    /// use as a day boundary.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    // One pair for the class: signing under BigInteger is slow. Only its public half reaches the manager.
    private static readonly byte[] Seed = Ed25519.GenerateKey();
    private static readonly byte[] PublicKey = Ed25519.GetPublicKey(Seed);

    /// <summary>
    /// A unique folder per test instance keeps trial.dat and license.key from leaking between
    /// tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "brarelor-license-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The clock closes over now, so a manager sees a frozen time. With startTrial false the
    /// manager only reports the state and does not record a new trial.
    /// </summary>
    private LicenseManager Manager(DateTime now, bool startTrial = true) =>
        new(_dir, PublicKey, () => now, Machine, startTrial);

    /// <summary>
    /// Signs the UTF-8 bytes of the payload, and Encode packs the payload and signature into one
    /// key string.
    /// </summary>
    private static string Key(string hardwareId, DateTime? expires, string customer = "Acme Ltd")
    {
        string payload = new LicenseKey(LicenseEdition.SiteLicense, customer, hardwareId, expires, LicenseKey.CurrentVersion).ToPayload();
        return LicenseKey.Encode(payload, Ed25519.Sign(Encoding.UTF8.GetBytes(payload), Seed));
    }

    [Fact]
    public void FirstUseStartsTrialAndRecordsIt()
    {
        LicenseState state = Manager(Now).GetState();

        Assert.Equal(LicenseStatus.Trial, state.Status);
        Assert.Equal(LicenseManager.TrialDays, state.DaysRemaining);
        Assert.True(state.IsUsable);
        // A reader that never starts a trial sees the recorded one, ten days on.
        LicenseState later = Manager(Now.AddDays(10), startTrial: false).GetState();
        Assert.Equal(LicenseStatus.Trial, later.Status);
        // Each elapsed day takes one day off the count: ten days on, TrialDays - 10 remain.
        Assert.Equal(LicenseManager.TrialDays - 10, later.DaysRemaining);
    }

    [Fact]
    public void ReaderWithoutTrialOnRecordIsRefused()
    {
        // With nothing on record, this reader reports Unknown and writes no trial.dat.
        LicenseManager reader = Manager(Now, startTrial: false);

        Assert.Equal(LicenseStatus.Unknown, reader.GetState().Status);
        Assert.NotEmpty(LicenseAccess.Check(reader.GetState));
        Assert.False(File.Exists(Path.Combine(_dir, "trial.dat")));
    }

    [Fact]
    public void TrialEndsAfterItsDaysAndLookupsAreRefused()
    {
        Manager(Now).GetState();
        // At exactly TrialDays after the start, the trial already counts as expired.
        LicenseManager later = Manager(Now.AddDays(LicenseManager.TrialDays));

        Assert.Equal(LicenseStatus.TrialExpired, later.GetState().Status);
        Assert.Equal("Trial expired.", LicenseAccess.Check(later.GetState));
    }

    [Fact]
    public void KeyForThisMachineActivatesAndIsKept()
    {
        // The key expires at midnight two days after Now. Activation stores it, so a reader built
        // afterwards loads it.
        LicenseState activated = Manager(Now).Activate(Key(Machine, Now.Date.AddDays(2)));

        Assert.Equal(LicenseStatus.Licensed, activated.Status);
        LicenseState stored = Manager(Now, startTrial: false).GetState();
        Assert.Equal(LicenseStatus.Licensed, stored.Status);
        // Two days before its date the key is still fully usable.
        Assert.True(stored.IsUsable);
        // Now is noon, so 1.5 days remain before the expiry instant, and DaysRemaining reports 2.
        Assert.Equal(2, stored.DaysRemaining);
        Assert.Equal(LicenseEdition.SiteLicense, stored.Edition);
        Assert.Equal("Acme Ltd", stored.Customer);
        // On its date the stored key lapses.
        Assert.Equal(LicenseStatus.Expired, Manager(Now.Date.AddDays(2), startTrial: false).GetState().Status);
    }

    [Fact]
    public void KeyForAnyMachineActivatesWithoutExpiry()
    {
        // AnyHardware matches the machine, and a null expiry leaves ExpiresOnUtc null.
        LicenseState state = Manager(Now).Activate(Key(LicenseKey.AnyHardware, null));

        Assert.Equal(LicenseStatus.Licensed, state.Status);
        Assert.Null(state.ExpiresOnUtc);
    }

    [Fact]
    public void KeyForAnotherMachineIsRefusedAndNotStored()
    {
        // Only the hardware id differs from Machine. The refused key is not kept, so a later
        // manager still reports Trial.
        LicenseState state = Manager(Now).Activate(Key("ZZZZZ12345FGHJK67890MNPQR", null));

        Assert.Equal(LicenseStatus.HardwareMismatch, state.Status);
        Assert.Equal("License belongs to another computer.", state.Message);
        Assert.Equal(LicenseStatus.Trial, Manager(Now).GetState().Status);
    }

    [Fact]
    public void KeyPastItsDateIsExpired()
    {
        // An expiry at Now.Date is already past at noon, so the key is refused as Expired and not
        // stored.
        LicenseState state = Manager(Now).Activate(Key(Machine, Now.Date));

        Assert.Equal(LicenseStatus.Expired, state.Status);
        Assert.False(state.IsUsable);
        Assert.Equal(LicenseStatus.Trial, Manager(Now).GetState().Status);
    }

    [Fact]
    public void TamperedKeyIsInvalidAndNotStored()
    {
        string genuine = Key(Machine, null);
        // The payload gets a different customer while the old signature is kept, so verification
        // must fail.
        LicenseKey.TryDecode(genuine, out string payload, out byte[] signature);
        string tampered = LicenseKey.Encode(payload.Replace("Acme Ltd", "Other Ltd"), signature);

        LicenseState state = Manager(Now).Activate(tampered);

        Assert.Equal(LicenseStatus.InvalidLicense, state.Status);
        Assert.Equal("Invalid license.", state.Message);
        Assert.False(File.Exists(Path.Combine(_dir, "license.key")));
    }

    [Fact]
    public void ProductKeyRefusesKeysSignedByAnyOtherPair()
    {
        // With null in place of the test public key, a key signed by the test pair is refused as
        // invalid.
        var manager = new LicenseManager(_dir, null, () => Now, Machine, true);

        Assert.Equal(LicenseStatus.InvalidLicense, manager.Activate(Key(Machine, null)).Status);
    }

    [Fact]
    public void KeyRoundTripsCustomerWithPipeAndBackslash()
    {
        var original = new LicenseKey(LicenseEdition.SingleSeat, @"A|B\C:\path", Machine, Now.Date, LicenseKey.CurrentVersion);
        // A blank signature of the right size is enough here, since TryDecode and TryParsePayload
        // succeed on it.
        string key = LicenseKey.Encode(original.ToPayload(), new byte[Ed25519.SignatureSize]);

        Assert.True(LicenseKey.TryDecode(key, out string payload, out _));
        Assert.True(LicenseKey.TryParsePayload(payload, out LicenseKey? parsed));
        // A pipe, backslashes and a colon in the customer survive encoding, and the parsed record
        // compares equal.
        Assert.Equal(original, parsed);
    }
}
