/*
 * Names two dialog kinds: an informational one and a warning.
 */
namespace BrareLor.Viewer;

internal enum BrareLorDialogKind
{
    Information,
    Warning
}
