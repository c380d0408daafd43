/*
 * Holds one chapter on the client, pairing most editable values with their own revision counters;
 * RevOf looks up a counter by field name.
 */
namespace Fenlelix.Client.Local;

/// <summary>
/// クライアントの章モデル。フィールド毎にリビジョン（マルチマスターの原子単位）と
/// 本文・メモ・目標を保持する。
/// </summary>
public sealed class LocalChapter
{
    public Guid Id { get; init; }
    public Guid WorkId { get; init; }
    public string Title { get; set; } = "";
    public string Status { get; set; } = "draft";
    public string SortKey { get; set; } = "";
    public long TitleRev { get; set; }
    public long StatusRev { get; set; }
    public long SortRev { get; set; }
    public string BodyJson { get; set; } = "";
    public long BodyRev { get; set; }
    public string Memo { get; set; } = "";
    public long MemoRev { get; set; }
    public int Goal { get; set; }
    public long GoalRev { get; set; }
    /// <summary>
    /// CharCount has no revision and no RevOf entry.
    /// </summary>
    public int CharCount { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// The name "sort" maps to SortRev, which pairs with SortKey. Any other unlisted name returns 0
    /// instead of throwing, so an unknown name looks the same as an unset revision.
    /// </summary>
    public long RevOf(string field) => field switch
    {
        "title"  => TitleRev,
        "status" => StatusRev,
        "sort"   => SortRev,
        "body"   => BodyRev,
        "memo"   => MemoRev,
        "goal"   => GoalRev,
        _        => 0,
    };
}
