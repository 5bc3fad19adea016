/*
 * Turns a command-line argument array into launch options holding a mode, a value, a profile and a
 * numeric owner window. Parse reads the arguments once, left to right, so a later flag overrides
 * an earlier one of the same kind.
 */
using System;

namespace BrareLor.Viewer;

public sealed record ViewerLaunchOptions(
    string Mode,
    string Value,
    string Profile,
    long OwnerWindow = 0)
{
    public static ViewerLaunchOptions Parse(string[] args)
    {
        // With no mode flag, the mode stays "lookup".
        var mode = "lookup";
        var value = string.Empty;
        var profile = string.Empty;
        long ownerWindow = 0;

        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];

            if (string.Equals(arg, "--settings", StringComparison.OrdinalIgnoreCase))
            {
                mode = "settings";
                continue;
            }

            if (string.Equals(arg, "--license", StringComparison.OrdinalIgnoreCase))
            {
                mode = "license";
                continue;
            }

            if (string.Equals(arg, "--about", StringComparison.OrdinalIgnoreCase))
            {
                mode = "about";
                continue;
            }

            // A flag that takes a value needs a following argument; if it comes last, it falls
            // through and is ignored as a "--" argument.
            if (string.Equals(arg, "--value", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                value = args[++index];
                continue;
            }

            if (string.Equals(arg, "--profile", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                profile = args[++index];
                continue;
            }

            if (string.Equals(arg, "--owner", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                // A failed parse sets ownerWindow to 0, even over an earlier good value.
                _ = long.TryParse(args[++index], out ownerWindow);
                continue;
            }

            // The first bare argument fills an empty or whitespace value, so ["abc", "--value",
            // "x"] still ends with "x".
            if (!arg.StartsWith("--", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(value))
            {
                value = arg;
            }
        }

        return new ViewerLaunchOptions(mode, value, profile, ownerWindow);
    }
}
