namespace Fenlelix.Client.Sync;

/// <summary>同期の状態サマリ（表示層が見るスナップショット。画面側のタイマーで更新する）。</summary>
public sealed record SyncStatus(
    SyncState State,
    int Pending,
    int Errors,
    DateTime? LastSyncUtc,
    string? Message);

/// <summary>同期が取りこんだ結果、操作側の同意を求めるトースト（競合・サーバー拒否）。</summary>
public sealed record SyncNotice(
    SyncNoticeKind Kind,
    Guid? ChapterId,
    string? Field,     // 対象フィールドのキー(title など)、フィールドに依らない知らせは null
    string Message);
