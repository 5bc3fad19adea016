using System;
using System.Collections.Generic;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// One state of the pane: what was looked up and what came back. Made only through the
    /// factory methods; Elapsed is filled in by the host once the lookup has finished.
    /// </summary>
    internal sealed class LookupResultView
    {
        private LookupResultView(LookupPaneState state, string value, string message, IList<string> headers, IList<LookupRowView> rows, bool truncated)
        {
            State = state;
            Value = value ?? string.Empty;
            Message = message ?? string.Empty;
            Headers = headers;
            Rows = rows;
            Truncated = truncated;
        }

        public LookupPaneState State { get; private set; }

        /// <summary>The looked-up value, trimmed.</summary>
        public string Value { get; private set; }

        /// <summary>The error text; empty in every other state.</summary>
        public string Message { get; private set; }

        /// <summary>The column headers with the configured labels applied.</summary>
        public IList<string> Headers { get; private set; }

        public IList<LookupRowView> Rows { get; private set; }

        /// <summary>True when the result limit cut the rows short.</summary>
        public bool Truncated { get; private set; }

        public TimeSpan Elapsed { get; set; }

        public static LookupResultView Idle()
        {
            return new LookupResultView(LookupPaneState.Idle, string.Empty, string.Empty, new List<string>(), new List<LookupRowView>(), false);
        }

        public static LookupResultView Searching(string value)
        {
            return new LookupResultView(LookupPaneState.Searching, value, string.Empty, new List<string>(), new List<LookupRowView>(), false);
        }

        public static LookupResultView Empty(string value)
        {
            return new LookupResultView(LookupPaneState.Empty, value, string.Empty, new List<string>(), new List<LookupRowView>(), false);
        }

        public static LookupResultView Error(string value, string message)
        {
            return new LookupResultView(LookupPaneState.Error, value, message, new List<string>(), new List<LookupRowView>(), false);
        }

        public static LookupResultView Success(string value, List<string> headers, List<LookupRowView> rows, bool truncated)
        {
            return new LookupResultView(LookupPaneState.Results, value, string.Empty, headers, rows, truncated);
        }
    }
}
