// Stands in for office.dll, the Microsoft Office core interop assembly (Microsoft.Office.Core):
// the ribbon callback interfaces, the task pane dock positions and the command bars, with only
// the members the add-in uses. The in-memory implementations are in namespace OfficeStandIn.
using System.Collections;

namespace Microsoft.Office.Core
{
    public partial interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public partial interface IRibbonUI
    {
        void InvalidateControl(string ControlID);
    }

    public partial interface IRibbonControl
    {
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3
    }

    public enum MsoControlType
    {
        msoControlButton = 1
    }

    public partial interface CommandBars
    {
        CommandBar this[object Index] { get; }
    }

    public partial interface CommandBar
    {
        CommandBarControls Controls { get; }
    }

    public partial interface CommandBarControls : IEnumerable
    {
        CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary);
    }

    public partial interface CommandBarControl
    {
        string Tag { get; set; }

        string Caption { get; set; }

        void Delete(object Temporary);
    }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public partial interface CommandBarButton : CommandBarControl
    {
        event _CommandBarButtonEvents_ClickEventHandler Click;
    }
}
