using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Management;

namespace BrareLor.Core;

/// <summary>
/// Derives a stable, hardware bound identifier for this PC from the Windows machine GUID and the
/// motherboard serial number. It is embedded into a signed license key so a license cannot be
/// moved between computers. The value is deterministic for a given pair and uses a
/// Base32-Crockford alphabet that contains no ambiguous characters.
/// </summary>
public static class HardwareId
{
    private const string FallbackMarker = "fallback";
    /// <summary>
    /// Computed once per process; hardware changes after first use are not seen until restart.
    /// </summary>
    private static string? _cached;

    /// <summary>The 25-character hardware bound identifier for this machine.</summary>
    public static string Current => _cached ?? (_cached = Compute());

    /// <summary>The grouped form of an identifier, in five-character groups.</summary>
    public static string Format(string id)
    {
        if (string.IsNullOrEmpty(id))
            return string.Empty;
        var builder = new StringBuilder(id.Length + 8);
        for (int i = 0; i < id.Length; i++)
        {
            // Inserts a hyphen before each fifth character, e.g. 25 characters become five groups
            // of 5.
            if (i > 0 && i % 5 == 0)
                builder.Append('-');
            builder.Append(id[i]);
        }
        return builder.ToString();
    }

    private static string Compute()
    {
        string machine = ReadMachineGuid();
        string board = ReadWmiValue("Win32_BaseBoard", "SerialNumber");
        // The fallback applies only when both sources are empty; one alone is enough to use the
        // pair form.
        string source = string.IsNullOrWhiteSpace(machine) && string.IsNullOrWhiteSpace(board)
            ? $"{FallbackMarker}|{Environment.MachineName}"
            : $"{machine}|{board}";

        byte[] digest = Sha256(Encoding.UTF8.GetBytes(source));
        // 25 characters from a 32-symbol Crockford alphabet (no I, L, O, U); ~125 bits of entropy.
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var builder = new StringBuilder(25);
        for (int i = 0; i < 25; i++)
            builder.Append(Alphabet[digest[i] % Alphabet.Length]);
        return builder.ToString();
    }

    /// <summary>The Windows <c>MachineGuid</c>, or an empty string when unavailable.</summary>
    private static string ReadMachineGuid()
    {
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Reads the 64-bit registry view so 32-bit processes see the same value as 64-bit
            // ones.
            return key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>Reads a single named WMI property from a class, or an empty string on failure.</summary>
    private static string ReadWmiValue(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            using ManagementObjectCollection? list = searcher.Get();
            foreach (ManagementBaseObject? managementObject in list!)
            {
                using ManagementBaseObject item = managementObject!;
                string value = item[property]?.ToString()?.Trim() ?? string.Empty;
                // Placeholder serials used by some hardware should not count as a real identity.
                if (value.Length == 0)
                    continue;
                // Such values are skipped and the next WMI instance is tried.
                if (value.AsSpan().Contains("To be filled".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    value.AsSpan().Contains("Default string".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    value.Equals("None", StringComparison.OrdinalIgnoreCase))
                    continue;
                return value;
            }
        }
        catch (Exception)
        {
        }
        // Any WMI failure or no usable value gives an empty string, which feeds the fallback rule
        // in Compute.
        return string.Empty;
    }

    internal static byte[] Sha256(byte[] data)
    {
        using SHA256 sha = SHA256.Create();
        return sha.ComputeHash(data);
    }
}
