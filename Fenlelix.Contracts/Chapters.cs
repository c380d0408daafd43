namespace Fenlelix.Contracts;

/// <summary>
/// 章のメタ情報（本文は含まない）。章一覧エンドポイントが返す形。
/// 詳細: docs/design/workspace-api.md "章"
/// </summary>
public sealed record ChapterListItem(
    Guid Id,
    Guid WorkId,
    string Title,
    string Status,
    string SortKey,
    long TitleRev,
    long StatusRev,
    long SortRev,
    long BodyRev,
    long MemoRev,
    int CharCount,
    DateTime UpdatedAtUtc,
    int GoalChars = 0,
    long GoalRev = 0,
    DateTime? DeletedAtUtc = null);

/// <summary>
/// 1章の本文。<c>BodyJson</c> は契約カーネルから素通しする TipTap JSON
/// （本文の型・スキーマ・正規化は左脳 JS の責務）。詳細:
/// docs/design/workspace-api.md "本文" / "本文の正規化"
/// </summary>
public sealed record ChapterDetail(
    Guid Id,
    Guid WorkId,
    string Title,
    string Status,
    string SortKey,
    string BodyJson,
    string MemoText,
    long TitleRev,
    long StatusRev,
    long SortRev,
    long BodyRev,
    long MemoRev,
    DateTime UpdatedAtUtc,
    int GoalChars = 0,
    long GoalRev = 0,
    DateTime? DeletedAtUtc = null);

/// <summary>
/// 章作成リクエスト（<c>POST /api/works/:wid/chapters</c>）。
/// - <c>Id</c>: クライアント生成。省略時はサーバ採番
/// - <c>SortKey</c>: 明示指定を優先（空文字は未指定扱い）
/// - <c>AfterChapterId</c>: "…前章の次あたりに新しい章が欲しい"という意図を伝える。
///   サーバが後続章の sort_key から安全な空き区間を選んで並び順を決める。
///   指定が無い場合は末尾へ。無効な参照は安全側（末尾）へ静かにフォールバックする。
///
/// 章番号で単調インクリメントした sort_key（<c>0001</c>, <c>0002</c>, …）は
/// 前章の前後に割り込めない（前章の直前に置くキー・直後に置くキーの双方が新キーと衝突する）。
/// そのため通常体験の「下の余白をクリック／▾メニューから次へ追加」は
/// <c>AfterChapterId</c> をクライアントが常に送る。詳細は
/// docs/design/workspace-api.md "章・シーンの並び順（sort_key）"。
/// </summary>
public sealed record CreateChapterRequest(
    Guid? Id,
    string? Title,
    string? SortKey,
    string? AfterChapterId);
