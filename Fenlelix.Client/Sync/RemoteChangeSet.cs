/*
 * Records what applying a pulled inbox changed, so screens can redraw only what was touched: flags
 * for full refresh, stats and tree, id sets for works, chapter lists, work memos and images,
 * changed field keys per chapter, and notices. Callers fill it through the setters, the
 * collections and Field, then check IsEmpty.
 */
namespace Fenlelix.Client.Sync;

/// <summary>
/// 引いた受け箱を反映した結果の<b>変更集合</b>（適用パイプラインの結果値。引いていない時は未返却）。
/// 画面はこれを見て、触っていない画面は<b>再描画しない</b>—編集集中を奪わないため。
/// 細分化するほど再描画を減らせる（画像は画面が出ていれば再取得して貼り替える）。
/// </summary>
public sealed class RemoteChangeSet
{
    /// <summary>全面更新（整合の取り直しが要る取りこみ＝古いバージョン跳ね返りなど）。</summary>
    public bool FullRefresh { get; set; }

    /// <summary>作品台帳が変わった（集合メンバー含む）。</summary>
    public HashSet<Guid> Works { get; } = [];

    /// <summary>章一覧（件数・行の集合）が変わった作品。</summary>
    public HashSet<Guid> ChapterLists { get; } = [];

    /// <summary>フィールドが変わった章。値は変わったフィールドのキー（title・body など）。</summary>
    public Dictionary<Guid, HashSet<string>> ChapterFields { get; } = [];

    internal void Field(Guid chapterId, string field)
    {
        // Creates a chapter's key set on its first reported field; repeating a key for that
        // chapter adds nothing.
        if (!ChapterFields.TryGetValue(chapterId, out var set)) ChapterFields[chapterId] = set = [];
        set.Add(field);
    }

    /// <summary>章別・作品別のトースト（既存棚の作品ページなどに流す）。</summary>
    public List<SyncNotice> Notices { get; } = [];

    /// <summary>日ごとの統計（ホーム統計）が変わった。</summary>
    public bool Stats { get; set; }

    /// <summary>棚の木（フォルダと作品の置き場所）が変わった。</summary>
    public bool Tree { get; set; }

    /// <summary>
    /// True only when all three flags are false and all six collections are empty; a set holding
    /// just one image id is not empty.
    /// </summary>
    public bool IsEmpty =>
        !FullRefresh && Works.Count == 0 && ChapterLists.Count == 0 && ChapterFields.Count == 0 && !Stats
        && Notices.Count == 0 && !Tree && WorkMemos.Count == 0 && Images.Count == 0;

    /// <summary>作品メモが変わった作品（作品台帳の取りこみとは別枠）。</summary>
    public HashSet<Guid> WorkMemos { get; } = [];

    /// <summary>画像が変わった章（章の再描画は要らない）。</summary>
    public HashSet<Guid> Images { get; } = [];
}
