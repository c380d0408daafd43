using Fenlelix.Client.Local;

namespace Fenlelix.Client.Sync;

/// <summary>충돌·소멸 안내 한 줄 종류.</summary>
public enum SyncNoticeKind
{
    /// <summary>
    /// Kinds of conflict or loss notice, each shown as one line.
    /// </summary>
    LocalLost,
    ConflictLost,
    DeletedElsewhere,
    ReorderConflict,
    Rejected,
    Overwrote,
}
