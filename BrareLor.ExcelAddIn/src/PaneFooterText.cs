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
        public static string BuildFooterLeft(LookupResultView r)
        {
            switch (r.State)
            {
                case LookupPaneState.Searching:
                    return r.Value + FooterDot + "searching…";
                case LookupPaneState.Results:
                    return r.Value + FooterDot + r.Rows.Count.ToString(CultureInfo.InvariantCulture) + (r.Rows.Count == 1 ? " record" : " records") + FooterDot + "live DB";
                case LookupPaneState.Empty:
                    return r.Value + FooterDot + "no records";
                case LookupPaneState.Error:
                    return r.Value + FooterDot + "lookup failed";
                default:
                    return string.Empty;
            }
        }

        /// <summary>The time a result took, and the warning when the result limit cut it short.</summary>
        public static string BuildFooterRight(LookupResultView r)
        {
            if (r.State != LookupPaneState.Results)
            {
                return string.Empty;
            }

            string text = ((int)r.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " ms";
            return r.Truncated ? text + FooterDot + "result limit reached" : text;
        }

        public static string Quote(string value)
        {
            return "“" + value + "”";
        }
    }
}
