using System.Collections.Generic;
using System.Globalization;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// The pane's footer texts and row numbers. The words follow the viewer's result window, for
    /// example "A17   ·   3 records   ·   live DB" on the left and "42 ms" on the right.
    /// </summary>
    internal static class PaneFooterText
    {
        private const string FooterDot = "   ·   ";

        public static void NumberRows(IList<LookupRowView> rows)
        {
            for (int index = 0; index < rows.Count; index++)
            {
                rows[index].DisplayIndex = index + 1;
            }
        }

        /// <summary>The value and what became of it; empty while idle.</summary>
        public static string BuildFooterLeft(LookupResultView result)
        {
            switch (result.State)
            {
                case LookupPaneState.Searching:
                    return result.Value + FooterDot + "searching…";
                case LookupPaneState.Results:
                    return result.Value + FooterDot + result.Rows.Count.ToString(CultureInfo.InvariantCulture) + (result.Rows.Count == 1 ? " record" : " records") + FooterDot + "live DB";
                case LookupPaneState.Empty:
                    return result.Value + FooterDot + "no records";
                case LookupPaneState.Error:
                    return result.Value + FooterDot + "lookup failed";
                default:
                    return string.Empty;
            }
        }

        /// <summary>The time a result took, and the warning when the result limit cut it short.</summary>
        public static string BuildFooterRight(LookupResultView result)
        {
            if (result.State != LookupPaneState.Results)
            {
                return string.Empty;
            }

            string text = ((int)result.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " ms";
            return result.Truncated ? text + FooterDot + "result limit reached" : text;
        }

        public static string Quote(string value)
        {
            return "“" + value + "”";
        }
    }
}
