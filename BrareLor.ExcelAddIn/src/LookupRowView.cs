using System.Collections.Generic;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// One result row for the pane's grid. The data columns bind "[0]", "[1]" and so on through the
    /// indexer; the rail column binds DisplayIndex.
    /// </summary>
    internal sealed class LookupRowView
    {
        public LookupRowView(List<string> values)
        {
            Values = values;
        }

        public IList<string> Values { get; private set; }

        /// <summary>The 1-based row number shown in the rail; set by PaneFooterText.NumberRows.</summary>
        public int DisplayIndex { get; set; }

        public string this[int index]
        {
            get
            {
                // An index outside the row reads as empty text, so a missing column shows blank.
                if (index < 0 || index >= Values.Count)
                {
                    return string.Empty;
                }

                return Values[index];
            }
        }
    }
}
