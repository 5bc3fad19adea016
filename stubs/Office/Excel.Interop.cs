// Stands in for Microsoft.Office.Interop.Excel, Excel's primary interop assembly: the
// application with its selection, close and window events, windows, workbook, worksheet and
// range, with only the members the add-in uses. The in-memory implementations are in namespace
// OfficeStandIn.
using System.Collections;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public delegate void AppEvents_WindowActivateEventHandler(Workbook Wb, Window Wn);

    public partial interface Application
    {
        Range ActiveCell { get; }

        Window ActiveWindow { get; }

        Microsoft.Office.Core.CommandBars CommandBars { get; }

        int Hwnd { get; }

        bool Ready { get; }

        Windows Windows { get; }

        event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;

        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        event AppEvents_WindowActivateEventHandler WindowActivate;
    }

    public partial interface Windows : IEnumerable
    {
        int Count { get; }
    }

    public partial interface Window
    {
        int Hwnd { get; }
    }

    public partial interface Workbook
    {
        string Name { get; }

        string FullName { get; }
    }

    public partial interface Worksheet
    {
        string Name { get; }

        object Parent { get; }
    }

    public partial interface Range
    {
        Range Cells { get; }

        object this[object RowIndex, object ColumnIndex] { get; }

        int Count { get; }

        object Value2 { get; set; }

        int Row { get; }

        int Column { get; }

        Worksheet Worksheet { get; }
    }
}
