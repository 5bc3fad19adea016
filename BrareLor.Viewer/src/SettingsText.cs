/*
 * Builds the short English status strings shown in the viewer's settings: a lookup profile's
 * source, the count of loaded tables and views, a summary of lookup and connection counts, and the
 * licence plan and expiry. It also parses integer text into a range. Every method is static and
 * keeps no state, and numbers are formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrareLor.Core;

namespace BrareLor.Viewer;

internal static class SettingsText
{
    public static string DescribeProfileSource(LookupProfileEntry entry)
    {
        // A blank or whitespace connection name shows as "no connection" in every returned
        // variant.
        var connection = string.IsNullOrWhiteSpace(entry.ConnectionName) ? "no connection" : entry.ConnectionName;
        // Advanced entries are described by their SQL text alone, and Table and SearchColumn are
        // not consulted.
        if (entry.IsAdvanced)
        {
            return string.IsNullOrWhiteSpace(entry.QueryText) ? $"{connection} • SQL not written yet" : $"{connection} • custom SQL";
        }

        if (string.IsNullOrWhiteSpace(entry.Table))
        {
            return $"{connection} • no table chosen";
        }

        return string.IsNullOrWhiteSpace(entry.SearchColumn)
            ? $"{connection} • {entry.Table} • no search column"
            : $"{connection} • {entry.Table} • matches {entry.SearchColumn}";
    }

    public static string BuildSourceLoadStatus(IReadOnlyList<TableInfo> sources)
    {
        if (sources.Count == 0)
        {
            return "No tables or views found.";
        }

        // Every source not flagged as a view counts as a table, so 5 sources with 2 views give "3
        // tables and 2 views found.".
        var viewCount = sources.Count(source => source.IsView);
        var tableCount = sources.Count - viewCount;

        if (viewCount == 0)
        {
            return tableCount == 1 ? "1 table found." : $"{tableCount} tables found.";
        }

        if (tableCount == 0)
        {
            return viewCount == 1 ? "1 view found." : $"{viewCount} views found.";
        }

        return $"{tableCount} {(tableCount == 1 ? "table" : "tables")} and {viewCount} {(viewCount == 1 ? "view" : "views")} found.";
    }

    /// <returns>"2 lookups and 1 connection" or similar short summary; returns "nothing" when both counts are 0.</returns>
    public static string Describe(int profiles, int connections)
    {
        var parts = new List<string>();
        // Zero or negative counts are left out, so Describe(0, 3) yields "3 connections".
        if (profiles > 0)
        {
            parts.Add(profiles.ToString(CultureInfo.InvariantCulture) + (profiles == 1 ? " lookup" : " lookups"));
        }

        if (connections > 0)
        {
            parts.Add(connections.ToString(CultureInfo.InvariantCulture) + (connections == 1 ? " connection" : " connections"));
        }

        return parts.Count == 0 ? "nothing" : string.Join(" and ", parts);
    }

    public static string FormatPlan(LicenseState state)
    {
        // An edition other than the two named ones leaves plan null, which makes a paid status
        // fall through to "Not activated".
        var plan = state.Edition switch
        {
            LicenseEdition.SingleSeat => "BrareLor Single Seat",
            LicenseEdition.SiteLicense => "BrareLor Site License",
            _ => null,
        };

        // Trial statuses win whatever the edition, while ExpiringSoon and Expired still report the
        // plan name.
        return state.Status switch
        {
            LicenseStatus.Trial or LicenseStatus.TrialExpired => "Free Trial",
            LicenseStatus.Active or LicenseStatus.ExpiringSoon or LicenseStatus.Expired when plan != null => plan,
            _ => "Not activated",
        };
    }

    public static string FormatExpiry(LicenseState state)
    {
        // Null when there is no expiry, and the date uses the local time zone with invariant month
        // names.
        var date = state.ExpiresOnUtc?.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

        // This is checked before the date, so an active licence without an expiry reads "Never".
        if (!state.ExpiresOnUtc.HasValue && state.Status == LicenseStatus.Active)
        {
            return "Never";
        }

        if (date is not null)
        {
            // Only Trial and Active add a countdown, and a negative DaysRemaining shows as 0, so
            // -2 gives "0 days left". Other statuses show the date alone.
            return state.Status is LicenseStatus.Trial or LicenseStatus.Active
                ? date + " - " + Math.Max(0, state.DaysRemaining).ToString(CultureInfo.InvariantCulture) + (state.DaysRemaining == 1 ? " day left" : " days left")
                : date;
        }

        // This is reached only without an expiry date, and the earlier check stops Active from
        // getting here.
        return state.Status switch
        {
            LicenseStatus.TrialExpired => "Expired",
            LicenseStatus.Unknown => "Unknown",
            _ => "Not activated",
        };
    }

    /// <returns>True when the value is an integer; the result is clamped to the inclusive range.</returns>
    public static bool TryReadInt(string value, int min, int max, out int result)
    {
        // Surrounding whitespace is ignored, and value must not be null because Trim is called on
        // it.
        if (int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        {
            // Out-of-range integers still return true after clamping, so "500" with a range of 1
            // to 100 gives 100.
            result = FrameworkPolyfills.Clamp(result, min, max);
            return true;
        }

        // On failure the result falls back to min, so callers get a usable value even when false
        // is returned.
        result = min;
        return false;
    }
}
