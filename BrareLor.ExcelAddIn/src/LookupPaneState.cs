/*
 * Display states of the lookup pane; the host checks Results and Error.
 */
namespace BrareLor.ExcelAddIn;

internal enum LookupPaneState
{
    Idle = 0,
    Searching = 1,
    Results = 2,
    Empty = 3,
    Error = 4
}
