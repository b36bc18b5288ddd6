/*
 * Holds an internal orphan-report purpose enum and the public users-dialog state enum.
 */
namespace UndergroundTool2.Desktop.ViewModels;

internal enum OrphanReportPurpose
{
    None,
    Resolve,
    Price,
}

public enum UsersDialogState
{
    List,
    Detail,
    NewUser,
    Bearer,
    Orphans,
    Remove,
    Regenerate,
}
