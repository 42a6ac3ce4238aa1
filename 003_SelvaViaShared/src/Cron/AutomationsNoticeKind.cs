/*
 * Names the kinds of automation notice. Members are numbered from zero in order, so inserting one
 * renumbers every member after it.
 */
namespace SelvaVia.Shared.Cron;

public enum AutomationsNoticeKind
{
    ActionFailed,
    Created,
    Disabled,
    Enabled,
    JobCompleted,
    JobUnavailable,
    MissingRevision,
    OperationFailed,
    RemoveFailed,
    Removed,
    RevisionConflictRefreshFailed,
    RevisionConflictRefreshed,
    RunFailed,
    RunNotStarted,
    RunQueued,
    SaveFailed,
    Saved,
    Paused,
    Resumed,
    VersionConflict,
    ConflictUnloadable,
}
