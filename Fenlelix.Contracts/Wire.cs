/*
 * Request and response shapes for syncing writing data: batched push operations with per-operation
 * results, paged pulls of changes, chapter split and merge, restore and purge, snapshots, daily
 * character statistics, devices, works, folders, images and an initial bootstrap set. The types
 * only hold data, apart from WorkKinds.IsValid. Raw JSON values travel as JsonElement, so they
 * pass through without binding to a fixed type. List properties start as empty lists, so an array
 * absent from the JSON deserializes to an empty list rather than null.
 */
using System.Text.Json;

namespace Fenlelix.Contracts;

// ---- push ----

public sealed class PushRequest
{
    public Guid DeviceId { get; set; }
    public List<PushOp> Ops { get; set; } = new();
}

/// <summary>
/// Op and Entity are the only non-nullable strings here. Every other field is nullable, so one
/// shape can carry whichever fields a given operation fills.
/// </summary>
public sealed class PushOp
{
    public string Op { get; set; } = "";
    public string Entity { get; set; } = "";

    public Guid? Id { get; set; }
    public Guid? WorkId { get; set; }
    public string? Title { get; set; }
    public string? Status { get; set; }
    public string? SortKey { get; set; }
    /// <summary>
    /// Holds the body as a raw JSON tree, and is null when the field is absent.
    /// </summary>
    public JsonElement? BodyJson { get; set; }
    public string? MemoText { get; set; }
    public string? Field { get; set; }
    /// <summary>
    /// Nullable, so an absent base revision is distinct from revision zero.
    /// </summary>
    public long? BaseRev { get; set; }
    public int? DailyGoalChars { get; set; }
    public int? TargetChars { get; set; }
    public int? GoalChars { get; set; }
    public List<ReorderItem>? Items { get; set; }

    public Guid? ParentId { get; set; }
    public Guid? FolderId { get; set; }
    public string? Kind { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
}

public sealed class PushResponse
{
    public List<PushOpResult> Results { get; set; } = new();
}

/// <summary>
/// Status defaults to "ok" and Conflict to false, so a result only sets them for a different
/// outcome. Revs maps string keys to revisions, alongside the single Rev.
/// </summary>
public sealed class PushOpResult
{
    public string Op { get; set; } = "";
    public Guid Id { get; set; }
    public string? Field { get; set; }
    public string Status { get; set; } = "ok";
    public long Rev { get; set; }
    public bool Conflict { get; set; }
    public Guid? LoserSnapshotId { get; set; }
    public Guid? LoserDeviceId { get; set; }
    public string? Error { get; set; }

    public Dictionary<string, long>? Revs { get; set; }
}

// ---- pull ----

public sealed class PullResponse
{
    /// <summary>
    /// ServerSeq sits beside the paging fields Page, PageSize, HasMore and NextSince, and each
    /// PullChange carries its own Seq.
    /// </summary>
    public long ServerSeq { get; set; }
    public bool HasMore { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public long NextSince { get; set; }
    public List<PullChange> Changes { get; set; } = new();
}

public sealed class PullChange
{
    public long Seq { get; set; }
    public string Entity { get; set; } = "";
    public Guid Id { get; set; }
    public string Field { get; set; } = "";
    public Guid? ParentId { get; set; }
    public long Rev { get; set; }
    /// <summary>
    /// A raw JSON value, so any field's type can be carried. DeletedAtUtc below stays null unless
    /// set.
    /// </summary>
    public JsonElement? Value { get; set; }
    public bool Conflict { get; set; }
    public Guid? LoserSnapshotId { get; set; }
    public Guid? LoserDeviceId { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

// ---- split / merge ----

public sealed class SplitRequest
{
    public Guid ChapterId { get; set; }
    /// <summary>
    /// Both halves arrive as JSON strings, not JsonElement as in PushOp. NewTitle and NewSortKey
    /// are optional.
    /// </summary>
    public string BodyBeforeJson { get; set; } = "";
    public string BodyAfterJson { get; set; } = "";
    public Guid NewChapterId { get; set; }
    public string? NewTitle { get; set; }
    public string? NewSortKey { get; set; }
    public long BaseBodyRev { get; set; }
}

public sealed class MergeRequest
{
    public Guid KeepChapterId { get; set; }
    public Guid DropChapterId { get; set; }
    /// <summary>
    /// Carries a separate body revision for each of the two chapters.
    /// </summary>
    public long KeepBodyRev { get; set; }
    public long DropBodyRev { get; set; }
}

public sealed class RestoreRequest
{
    public Guid Id { get; set; }
    public string Entity { get; set; } = "";
}

// ---- スナップショット ----

public sealed class SnapshotCreateRequest
{
    public Guid ChapterId { get; set; }
    /// <summary>
    /// Trigger defaults to "manual" and Field to "all". The body may come as JSON text or as gzip
    /// base64, and both are nullable.
    /// </summary>
    public string Trigger { get; set; } = "manual";
    public string Field { get; set; } = "all";
    public string Title { get; set; } = "";
    public string MemoText { get; set; } = "";
    public string? BodyJson { get; set; }
    public string? BodyGzipBase64 { get; set; }
}

public class SnapshotListItem
{
    public Guid Id { get; set; }
    public Guid ChapterId { get; set; }
    public string Trigger { get; set; } = "";
    public string Field { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public Guid? DeviceId { get; set; }
    public bool Pinned { get; set; }
}

/// <summary>
/// Inherits every list field and adds memo and body, which is why SnapshotListItem is not sealed.
/// </summary>
public sealed class SnapshotDetail : SnapshotListItem
{
    public string MemoText { get; set; } = "";
    public string BodyJson { get; set; } = "";
}

// ---- 目標統計 ----

public sealed class DailyStatUpsert
{
    /// <summary>
    /// Compared with DailyStatRow, this lacks DeviceId and Rev. Day is a DateOnly with no time
    /// part.
    /// </summary>
    public Guid WorkId { get; set; }
    public DateOnly Day { get; set; }
    public int CharsWritten { get; set; }
    public int LastBaseline { get; set; }
}

public sealed class DailyStatRow
{
    public Guid WorkId { get; set; }
    public DateOnly Day { get; set; }
    public Guid DeviceId { get; set; }
    public int CharsWritten { get; set; }
    public int LastBaseline { get; set; }
    public long Rev { get; set; }
}

// ---- デバイス ----

public sealed class DeviceRow
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    /// <summary>
    /// A long, the same type as the sequence numbers in PullResponse. RevokedAtUtc above stays null
    /// unless set.
    /// </summary>
    public long LastAckSeq { get; set; }
}

// ---- 作品 ----

public record WorkListItem(Guid Id, string Title, int DailyGoalChars, DateTime UpdatedAtUtc, long MetaRev = 0, DateTime? DeletedAtUtc = null, int TargetChars = 0, string Kind = "work", Guid? FolderId = null);

/// <summary>
/// Id is nullable, and DailyGoalChars defaults to 0 when omitted.
/// </summary>
public sealed record CreateWorkRequest(Guid? Id, string Title, int DailyGoalChars = 0);

/// <summary>
/// Keeps separate revisions for meta, place and memo. Kind defaults to "work", the value of
/// WorkKinds.Work.
/// </summary>
public sealed class WorkDetail
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "work";
    public int DailyGoalChars { get; set; }
    public int TargetChars { get; set; }
    public string SortKey { get; set; } = "";
    public string MemoText { get; set; } = "";
    public long MetaRev { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public Guid? FolderId { get; set; }
    public long PlaceRev { get; set; }
    public long MemoRev { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

// フォルダ
public sealed class FolderDetail
{
    /// <summary>
    /// ParentId is nullable. Title and placement carry their own revisions.
    /// </summary>
    public Guid Id { get; set; }
    public Guid? ParentId { get; set; }
    public string Title { get; set; } = "";
    public string SortKey { get; set; } = "";
    public long TitleRev { get; set; }
    public long PlaceRev { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

// 画像のメタ情報
public sealed class ImageMeta
{
    public Guid Id { get; set; }
    public Guid WorkId { get; set; }
    public Guid? ChapterId { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string SortKey { get; set; } = "";
    /// <summary>
    /// An int, so sizes are limited to the int range. ChapterId above is optional.
    /// </summary>
    public int ByteLength { get; set; }
    public long Rev { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

// 画像を上げる
public sealed class ImageUploadRequest
{
    public Guid Id { get; set; }
    public Guid WorkId { get; set; }
    public Guid? ChapterId { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string SortKey { get; set; } = "";
    /// <summary>
    /// The image bytes travel as base64 text. CreatedAtUtc is optional.
    /// </summary>
    public string DataBase64 { get; set; } = "";
    public DateTime? CreatedAtUtc { get; set; }
}

public sealed class BootstrapResponse
{
    /// <summary>
    /// Every list starts empty, so a missing collection in the JSON stays an empty list.
    /// </summary>
    public long ServerSeq { get; set; }
    public List<WorkDetail> Works { get; set; } = new();
    public List<ChapterDetail> Chapters { get; set; } = new();
    public List<DailyStatRow> DailyStats { get; set; } = new();
    public List<FolderDetail> Folders { get; set; } = new();
    public List<ImageMeta> Images { get; set; } = new();
}

public sealed class PurgeRequest
{
    /// <summary>
    /// Nullable here, unlike RestoreRequest.Id.
    /// </summary>
    public Guid? Id { get; set; }
    public string Entity { get; set; } = "";
}

public sealed class SignupStatusResponse
{
    public bool Allowed { get; set; }
    public bool HasUsers { get; set; }
}

public static class WorkKinds
{
    public const string Work = "work";
    /// <summary>
    /// The constant named Memo holds "doc", so comparisons should use the constant rather than a
    /// literal.
    /// </summary>
    public const string Memo = "doc";
    public const string Image = "image";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Work" or "memo" is rejected, and a null
    /// kind returns false.
    /// </summary>
    public static bool IsValid(string kind) => kind == Work || kind == Memo || kind == Image;
}
