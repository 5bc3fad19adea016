/*
 * Provides integer clamping and uppercase two-digit hex formatting, which the data source uses for
 * port and timeout limits and for binary values.
 */
namespace BrareLor.Core;

internal static class FrameworkPolyfills
{
    public static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        return value > max ? max : value;
    }

    public static string ToHexString(byte[] bytes)
    {
        var builder = new System.Text.StringBuilder(bytes.Length * 2);
        foreach (byte element in bytes)
        {
            builder.Append(element.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
}
