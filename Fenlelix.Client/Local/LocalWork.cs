/*
 * Immutable work record whose Kind string, defaulting to "work", drives the flags below.
 */
namespace Fenlelix.Client.Local;

public sealed record LocalWork(Guid Id, string Title, int DailyGoal, int Target,
    long MetaRev, DateTime? DeletedAt, DateTime UpdatedAt,
    string Kind = "work", Guid? FolderId = null, string SortKey = "", long PlaceRev = 0,
    string Memo = "", long MemoRev = 0)
{
    /// <summary>
    /// Any Kind but "work" counts, so memos and images are documents too.
    /// </summary>
    public bool IsDocument => Kind != "work";
    public bool IsMemo => Kind == "doc";
    public bool IsImage => Kind == "image";
}
