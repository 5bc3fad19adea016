using System.Globalization;
using System.Text;

namespace BrareLor.Core;

/// <summary>
/// A signed, hardware bound license for the desktop reader.
/// </summary>
public sealed record LicenseKey(
    LicenseEdition Edition,
    string Customer,
    string HardwareId,
    DateTime? ExpiresOnUtc,
    /// <summary>Payload schema version.</summary>
    string Version)
{
    public const string CurrentVersion = "1";
    /// <summary>
    /// Wildcard hardware value: a key carrying it is not tied to one machine.
    /// </summary>
    public const string AnyHardware = "*";

    public bool IsBoundToMachine =>
        !string.IsNullOrEmpty(HardwareId) && !string.Equals(HardwareId, AnyHardware, StringComparison.Ordinal);

    /// <summary>
    /// Canonical payload bytes that are signed. Field order is fixed forever and fields are
    /// joined by <c>|</c>, with <c>|</c> and <c>\</c> escaped inside the customer name.
    /// Changing this format breaks every previously issued key.
    /// </summary>
    public string ToPayload()
    {
        string expires = ExpiresOnUtc == null
            ? string.Empty
            : ExpiresOnUtc.Value.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Version, edition, customer, hardware id and expiry must stay in this order to match
        // TryParsePayload.
        return string.Join("|", Version, ((int)Edition).ToString(CultureInfo.InvariantCulture), Escape(Customer), HardwareId, expires);
    }

    public static bool TryParsePayload(string payload, out LicenseKey? key)
    {
        key = null;
        if (string.IsNullOrWhiteSpace(payload))
            return false;

        // Escaping keeps literal pipes out of the customer field, so a valid payload splits into
        // exactly five parts.
        string[] parts = payload.Split('|');
        if (parts.Length != 5)
            return false;
        if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int edition))
            return false;
        if (!Enum.IsDefined(typeof(LicenseEdition), edition))
            return false;

        DateTime? expires = null;
        if (parts[4].Length > 0)
        {
            // The date is read as UTC midnight, matching the UTC date written by ToPayload.
            if (!DateTime.TryParseExact(parts[4], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed))
                return false;
            expires = parsed;
        }

        key = new LicenseKey(
            (LicenseEdition)edition,
            Unescape(parts[2]),
            parts[3],
            expires,
            parts[0]);
        return true;
    }

    /// <summary>
    /// Serializes a payload plus its detached Ed25519 signature into the customer-facing key
    /// string: 6-character groups separated by single hyphens.
    /// </summary>
    public static string Encode(string payload, byte[] signature)
    {
        var concatenated = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(Encoding.UTF8.GetBytes(payload), new byte[] { (byte)'.' }), Encoding.UTF8.GetBytes(Base64Url(signature))));
        return Group(Base64Url(concatenated));
    }

    /// <summary>Splits a customer-facing key string into its payload and signature.</summary>
    public static bool TryDecode(string key, out string payload, out byte[] signature)
    {
        payload = string.Empty;
        signature = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(key))
            return false;

        byte[]? bytes;
        if (!TryBase64Url(Ungroup(key), out bytes))
            return false;

        string text = Encoding.UTF8.GetString(bytes);
        // The last dot is the separator, since the Base64Url signature never contains a dot while
        // the payload may.
        int split = text.LastIndexOf('.');
        // Rejects an empty payload or an empty signature.
        if (split <= 0 || split == text.Length - 1)
            return false;

        payload = text.Substring(0, split);
        return TryBase64Url(text.Substring(split + 1), out signature);
    }

    public static string Group(string value)
    {
        var builder = new StringBuilder(value.Length + value.Length / 6 + 1);
        for (int i = 0; i < value.Length; i++)
        {
            // Hyphen before every sixth character; Ungroup strips hyphens and whitespace, so
            // grouping is cosmetic.
            if (i > 0 && i % 6 == 0)
                builder.Append('-');
            builder.Append(value[i]);
        }
        return builder.ToString();
    }

    public static string Ungroup(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (char c in value)
            if (!char.IsWhiteSpace(c) && c != '-')
                builder.Append(c);
        return builder.ToString();
    }

    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static bool TryBase64Url(string value, out byte[] data)
    {
        data = Array.Empty<byte>();
        if (string.IsNullOrEmpty(value))
            return false;
        string padded = value.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
            // A length of 1 mod 4 can never be valid Base64.
            case 1: return false;
        }
        try
        {
            data = Convert.FromBase64String(padded);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string Escape(string value) =>
        (value ?? string.Empty).Replace("\\", "\\\\").Replace("|", "\\p");

    /// <summary>
    /// Undoes both escapes in one pass, the reverse of Escape, so an escaped backslash before a
    /// <c>p</c> stays a backslash.
    /// </summary>
    private static string Unescape(string value) =>
        System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"\\([\\p])", m => m.Groups[1].Value == "p" ? "|" : "\\");
}
