// Stand-in for the maker's sync server: one account's library, devices and change log, held in memory.
// Every accepted write takes the next sequence number, which is also the written field's new revision, and is
// one PullChange: the PushOp's value of the written field, or the whole item for a create or restore. Callers
// hold the server's one lock.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Fenlelix.Contracts;

namespace Fenlelix.Server;

public sealed class Account
{
    private static readonly string[] ChapterFields = ["title", "status", "sort", "body", "memo", "goal"];

    private readonly List<PullChange> _changes = [];
    /// <summary>The device that last wrote each (item, field): the loser of a conflict on it.</summary>
    private readonly Dictionary<(Guid, string), Guid> _writers = [];
    private readonly Dictionary<Guid, DateTime> _created = [];
    private long _seq;

    public Guid UserId { get; } = Guid.NewGuid();
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public Dictionary<Guid, DeviceRow> Devices { get; } = [];
    public Dictionary<Guid, WorkDetail> Works { get; } = [];
    public Dictionary<Guid, FolderDetail> Folders { get; } = [];
    public Dictionary<Guid, ChapterDetail> Chapters { get; } = [];
    public Dictionary<Guid, (ImageMeta Meta, byte[] Data)> Images { get; } = [];
    public List<DailyStatRow> Stats { get; } = [];
    public Dictionary<Guid, SnapshotDetail> Snapshots { get; } = [];
    /// <summary>Open event streams; each accepted write sends them its sequence number.</summary>
    public List<ChannelWriter<long>> Listeners { get; } = [];

    private long NextRev => _seq + 1;

    public PushOpResult Push(Guid device, PushOp op) => (op.Op, op.Entity) switch
    {
        ("create", "chapter") => CreateChapter(device, op),
        ("create", "work") => CreateWork(device, op),
        ("create", "folder") => CreateFolder(device, op),
        ("upsert_field", "chapter") => ChapterField(device, op),
        ("upsert_field", "work") => WorkField(device, op),
        ("upsert_field", "folder") => FolderField(device, op),
        ("reorder", "chapter") => Reorder(device, op),
        ("delete", _) => Delete(op.Entity, op.Id ?? Guid.Empty),
        _ => throw new StubError(400, "bad_op", $"unknown op {op.Op} {op.Entity}"),
    };

    public PullResponse Pull(Guid device, long since, int page, int pageSize)
    {
        pageSize = Math.Clamp(pageSize, 1, 1000);
        var after = _changes.Where(c => c.Seq > since).Skip((Math.Max(page, 1) - 1) * pageSize).ToList();
        var sent = after.Take(pageSize).ToList();
        Devices[device].LastAckSeq = Math.Max(Devices[device].LastAckSeq, since);
        return new PullResponse
        {
            ServerSeq = _seq, HasMore = after.Count > pageSize, Page = page, PageSize = pageSize,
            NextSince = sent.Count > 0 ? sent[^1].Seq : since, Changes = sent,
        };
    }

    public BootstrapResponse Bootstrap() => new()
    {
        ServerSeq = _seq, Works = Works.Values.ToList(), Chapters = Chapters.Values.ToList(), DailyStats = Stats.ToList(),
        Folders = Folders.Values.ToList(), Images = Images.Values.Select(i => i.Meta).ToList(),
    };

    public ChapterDetail Chapter(Guid id) =>
        Chapters.GetValueOrDefault(id) ?? throw new StubError(404, "chapter_not_found");

    // ---------------------------------------------------------------- push ops

    private PushOpResult CreateChapter(Guid device, PushOp op)
    {
        var id = op.Id ?? Guid.NewGuid();
        if (Chapters.ContainsKey(id)) throw new StubError(409, "chapter_exists");
        var work = Live(Works, op.WorkId, "work", w => w.DeletedAtUtc);
        var rev = NextRev;
        var now = DateTime.UtcNow;
        var c = new ChapterDetail(id, work.Id, op.Title ?? "", op.Status ?? "draft", op.SortKey ?? "", Body(op.BodyJson),
            op.MemoText ?? "", rev, rev, rev, rev, rev, now, op.GoalChars ?? 0, rev);
        Chapters[id] = c;
        _created[id] = op.CreatedAtUtc ?? now;
        foreach (var field in ChapterFields) _writers[(id, field)] = device;
        Emit("chapter", id, "create", work.Id, new
        {
            workId = c.WorkId, title = c.Title, status = c.Status, sortKey = c.SortKey, bodyJson = Parse(c.BodyJson),
            memoText = c.MemoText, goalChars = c.GoalChars, createdAtUtc = _created[id],
        });
        return new PushOpResult { Op = "create", Id = id, Rev = rev, Revs = ChapterFields.ToDictionary(f => f, _ => rev) };
    }

    private PushOpResult CreateWork(Guid device, PushOp op)
    {
        var id = op.Id ?? Guid.NewGuid();
        if (Works.ContainsKey(id)) throw new StubError(409, "work_exists");
        var rev = NextRev;
        var now = DateTime.UtcNow;
        var w = new WorkDetail
        {
            Id = id, Title = op.Title ?? "", Kind = op.Kind ?? WorkKinds.Work, DailyGoalChars = op.DailyGoalChars ?? 0,
            TargetChars = op.TargetChars ?? 0, SortKey = op.SortKey ?? "", MemoText = op.MemoText ?? "", MetaRev = rev,
            PlaceRev = rev, MemoRev = rev, UpdatedAtUtc = now, FolderId = op.FolderId, CreatedAtUtc = op.CreatedAtUtc ?? now,
        };
        Works[id] = w;
        foreach (var field in new[] { "meta", "place", "memo" }) _writers[(id, field)] = device;
        Emit("work", id, "create", w.FolderId, w);
        return new PushOpResult { Op = "create", Id = id, Rev = rev, Revs = new() { ["meta"] = rev, ["place"] = rev, ["memo"] = rev } };
    }

    private PushOpResult CreateFolder(Guid device, PushOp op)
    {
        var id = op.Id ?? Guid.NewGuid();
        // A create that already arrived answers with what the server holds.
        if (Folders.TryGetValue(id, out var known)) return new PushOpResult { Op = "create", Id = id, Rev = known.TitleRev };
        var rev = NextRev;
        var f = new FolderDetail
        {
            Id = id, ParentId = op.ParentId, Title = op.Title ?? "", SortKey = op.SortKey ?? "", TitleRev = rev, PlaceRev = rev,
            CreatedAtUtc = DateTime.UtcNow,
        };
        Folders[id] = f;
        _writers[(id, "title")] = _writers[(id, "place")] = device;
        Emit("folder", id, "create", f.ParentId, f);
        return new PushOpResult { Op = "create", Id = id, Rev = rev, Revs = new() { ["title"] = rev, ["place"] = rev } };
    }

    private PushOpResult ChapterField(Guid device, PushOp op)
    {
        if (Chapters.GetValueOrDefault(op.Id ?? Guid.Empty) is { DeletedAtUtc: not null } trashed && op.Field is "title" or "memo" or "body")
            KeepRefused(device, trashed, op);
        var c = Live(Chapters, op.Id, "chapter", x => x.DeletedAtUtc);
        var field = op.Field ?? "";
        var rev = NextRev;
        var result = new PushOpResult { Op = op.Op, Id = c.Id, Field = field, Rev = rev };
        var current = field switch
        {
            "title" => c.TitleRev, "status" => c.StatusRev, "body" => c.BodyRev, "memo" => c.MemoRev, "goal" => c.GoalRev,
            _ => throw new StubError(400, "bad_field", $"unknown chapter field {field}"),
        };
        Conflict(result, device, c.Id, field, op.BaseRev, current, c);
        c = field switch
        {
            "title" => c with { Title = op.Title ?? "", TitleRev = rev },
            "status" => c with { Status = op.Status ?? "draft", StatusRev = rev },
            "body" => c with { BodyJson = Body(op.BodyJson), BodyRev = rev },
            "memo" => c with { MemoText = op.MemoText ?? "", MemoRev = rev },
            _ => c with { GoalChars = op.GoalChars ?? 0, GoalRev = rev },
        };
        Chapters[c.Id] = c with { UpdatedAtUtc = DateTime.UtcNow };
        _writers[(c.Id, field)] = device;
        object value = field switch
        {
            "title" => new { title = c.Title }, "status" => new { status = c.Status }, "body" => new { bodyJson = Parse(c.BodyJson) },
            "memo" => new { memoText = c.MemoText }, _ => new { goalChars = c.GoalChars },
        };
        Emit("chapter", c.Id, field, c.WorkId, value, null, result);
        return result;
    }

    private PushOpResult WorkField(Guid device, PushOp op)
    {
        var w = Live(Works, op.Id, "work", x => x.DeletedAtUtc);
        var field = op.Field ?? "";
        var rev = NextRev;
        var result = new PushOpResult { Op = op.Op, Id = w.Id, Field = field, Rev = rev };
        Conflict(result, device, w.Id, field, op.BaseRev, field switch { "meta" => w.MetaRev, "place" => w.PlaceRev, _ => w.MemoRev }, null);
        object value;
        switch (field)
        {
            case "meta":
                (w.Title, w.DailyGoalChars, w.TargetChars, w.Kind, w.MetaRev) =
                    (op.Title ?? w.Title, op.DailyGoalChars ?? 0, op.TargetChars ?? 0, op.Kind ?? w.Kind, rev);
                value = new { title = w.Title, dailyGoalChars = w.DailyGoalChars, targetChars = w.TargetChars, kind = w.Kind };
                break;
            case "place":
                (w.FolderId, w.SortKey, w.PlaceRev) = (op.FolderId, op.SortKey ?? w.SortKey, rev);
                value = new { folderId = w.FolderId, sortKey = w.SortKey };
                break;
            case "memo":
                (w.MemoText, w.MemoRev) = (op.MemoText ?? "", rev);
                value = new { memoText = w.MemoText };
                break;
            default:
                throw new StubError(400, "bad_field", $"unknown work field {field}");
        }
        w.UpdatedAtUtc = DateTime.UtcNow;
        _writers[(w.Id, field)] = device;
        Emit("work", w.Id, field, w.FolderId, value, null, result);
        return result;
    }

    private PushOpResult FolderField(Guid device, PushOp op)
    {
        var f = Live(Folders, op.Id, "folder", x => x.DeletedAtUtc);
        var field = op.Field ?? "";
        var rev = NextRev;
        var result = new PushOpResult { Op = op.Op, Id = f.Id, Field = field, Rev = rev };
        Conflict(result, device, f.Id, field, op.BaseRev, field == "title" ? f.TitleRev : f.PlaceRev, null);
        object value;
        if (field == "title")
        {
            (f.Title, f.TitleRev) = (op.Title ?? f.Title, rev);
            value = new { title = f.Title };
        }
        else if (field == "place")
        {
            (f.ParentId, f.SortKey, f.PlaceRev) = (op.ParentId, op.SortKey ?? f.SortKey, rev);
            value = new { parentId = f.ParentId, sortKey = f.SortKey };
        }
        else throw new StubError(400, "bad_field", $"unknown folder field {field}");
        _writers[(f.Id, field)] = device;
        Emit("folder", f.Id, field, f.ParentId, value, null, result);
        return result;
    }

    /// <summary>Refused whole when an item's BaseRev is older than a sort another device wrote.</summary>
    private PushOpResult Reorder(Guid device, PushOp op)
    {
        var items = op.Items ?? [];
        foreach (var item in items)
        {
            var c = Live(Chapters, item.Id, "chapter", x => x.DeletedAtUtc);
            if (item.BaseRev < c.SortRev && _writers.GetValueOrDefault((c.Id, "sort")) != device)
                throw new StubError(409, "reorder_conflict", "the chapter order changed on another device");
        }
        var result = new PushOpResult { Op = "reorder", Field = "sort" };
        foreach (var item in items)
        {
            var c = Chapters[item.Id] with { SortKey = item.SortKey, SortRev = NextRev, UpdatedAtUtc = DateTime.UtcNow };
            Chapters[c.Id] = c;
            _writers[(c.Id, "sort")] = device;
            (result.Id, result.Rev) = (c.Id, Emit("chapter", c.Id, "sort", c.WorkId, new { sortKey = c.SortKey }));
        }
        return result;
    }

    private PushOpResult Delete(string entity, Guid id)
    {
        var now = DateTime.UtcNow;
        Guid? parent;
        switch (entity)
        {
            case "chapter" when Chapters.TryGetValue(id, out var c):
                Chapters[id] = c with { DeletedAtUtc = c.DeletedAtUtc ?? now };
                parent = c.WorkId;
                break;
            case "work" when Works.TryGetValue(id, out var w):
                w.DeletedAtUtc ??= now;
                parent = w.FolderId;
                break;
            case "folder" when Folders.TryGetValue(id, out var f):
                f.DeletedAtUtc ??= now;
                parent = f.ParentId;
                break;
            case "image" when Images.TryGetValue(id, out var i):
                i.Meta.DeletedAtUtc ??= now;
                parent = i.Meta.WorkId;
                break;
            default:
                throw new StubError(404, entity + "_not_found");
        }
        return new PushOpResult { Op = "delete", Id = id, Rev = Emit(entity, id, "delete", parent, null, now) };
    }

    // ---------------------------------------------------------------- trash

    public void Restore(string entity, Guid id)
    {
        switch (entity)
        {
            case "chapter" when Chapters.TryGetValue(id, out var c):
                if (Works.GetValueOrDefault(c.WorkId)?.DeletedAtUtc is not null)
                    throw new StubError(409, "work_deleted", "the chapter's work is in the trash");
                Chapters[id] = c = c with { DeletedAtUtc = null };
                Emit("chapter", id, "restore", c.WorkId, new
                {
                    workId = c.WorkId, title = c.Title, status = c.Status, sortKey = c.SortKey, bodyJson = Parse(c.BodyJson),
                    memoText = c.MemoText, goalChars = c.GoalChars, createdAtUtc = _created.GetValueOrDefault(id),
                });
                break;
            case "work" when Works.TryGetValue(id, out var w):
                w.DeletedAtUtc = null;
                Emit("work", id, "restore", w.FolderId, w);
                break;
            case "folder" when Folders.TryGetValue(id, out var f):
                f.DeletedAtUtc = null;
                Emit("folder", id, "restore", f.ParentId, f);
                break;
            default:
                throw new StubError(404, "purged", "the item was removed for good");
        }
    }

    /// <summary>Removes for good; "all" empties the trash. A work takes its chapters, images and stats along.</summary>
    public void Purge(string entity, Guid? id)
    {
        if (entity == "all")
        {
            foreach (var w in Works.Values.Where(w => w.DeletedAtUtc is not null).ToList()) Purge("work", w.Id);
            foreach (var c in Chapters.Values.Where(c => c.DeletedAtUtc is not null).ToList()) Purge("chapter", c.Id);
            foreach (var f in Folders.Values.Where(f => f.DeletedAtUtc is not null).ToList()) Purge("folder", f.Id);
            foreach (var i in Images.Values.Where(i => i.Meta.DeletedAtUtc is not null).ToList()) Purge("image", i.Meta.Id);
            return;
        }
        var key = id ?? Guid.Empty;
        Guid? parent;
        switch (entity)
        {
            case "work" when Works.Remove(key, out var w):
                foreach (var c in Chapters.Values.Where(c => c.WorkId == key).ToList()) Chapters.Remove(c.Id);
                foreach (var i in Images.Values.Where(i => i.Meta.WorkId == key).ToList()) Images.Remove(i.Meta.Id);
                Stats.RemoveAll(s => s.WorkId == key);
                parent = w.FolderId;
                break;
            case "chapter" when Chapters.Remove(key, out var c):
                parent = c.WorkId;
                break;
            case "folder" when Folders.Remove(key, out var f):
                parent = f.ParentId;
                break;
            case "image" when Images.Remove(key, out var i):
                parent = i.Meta.WorkId;
                break;
            default:
                throw new StubError(404, entity + "_not_found");
        }
        Emit(entity, key, "purge", parent, null);
    }

    // ---------------------------------------------------------------- split, merge

    public PushOpResult Split(Guid device, SplitRequest r)
    {
        var c = Live(Chapters, r.ChapterId, "chapter", x => x.DeletedAtUtc);
        if (r.BaseBodyRev < c.BodyRev) throw new StubError(409, "body_changed", "the body changed since the split was made");
        if (Chapters.ContainsKey(r.NewChapterId)) throw new StubError(409, "chapter_exists");
        var next = Chapters.Values.Where(x => x.WorkId == c.WorkId && x.DeletedAtUtc is null && string.CompareOrdinal(x.SortKey, c.SortKey) > 0)
            .MinBy(x => x.SortKey, StringComparer.Ordinal);
        ChapterField(device, new PushOp { Op = "upsert_field", Id = c.Id, Field = "body", BodyJson = Parse(r.BodyBeforeJson) });
        var result = CreateChapter(device, new PushOp
        {
            Id = r.NewChapterId, WorkId = c.WorkId, Title = r.NewTitle ?? "", Status = c.Status,
            SortKey = r.NewSortKey ?? SortKeys.Between(c.SortKey, next?.SortKey, r.NewChapterId), BodyJson = Parse(r.BodyAfterJson),
        });
        result.Op = "split";
        return result;
    }

    public PushOpResult Merge(Guid device, MergeRequest r)
    {
        var keep = Live(Chapters, r.KeepChapterId, "chapter", x => x.DeletedAtUtc);
        var drop = Live(Chapters, r.DropChapterId, "chapter", x => x.DeletedAtUtc);
        if (r.KeepBodyRev < keep.BodyRev || r.DropBodyRev < drop.BodyRev)
            throw new StubError(409, "body_changed", "a body changed since the merge was made");
        var result = ChapterField(device, new PushOp
            { Op = "upsert_field", Id = keep.Id, Field = "body", BodyJson = Parse(DocOps.Merge(keep.BodyJson, drop.BodyJson)) });
        ChapterField(device, new PushOp
            { Op = "upsert_field", Id = keep.Id, Field = "memo", MemoText = DocOps.MergeMemo(keep.MemoText, drop.MemoText) ?? "" });
        Delete("chapter", drop.Id);
        result.Op = "merge";
        return result;
    }

    // ---------------------------------------------------------------- images, snapshots, stats

    public ImageMeta Upload(ImageUploadRequest r)
    {
        var data = Convert.FromBase64String(r.DataBase64);
        if (data.Length > DocumentLimits.ImageMaxBytes) throw new StubError(413, "image_too_large");
        if (Images.TryGetValue(r.Id, out var known)) return known.Meta;
        if (!Works.ContainsKey(r.WorkId)) throw new StubError(404, "work_not_found");
        var meta = new ImageMeta
        {
            Id = r.Id, WorkId = r.WorkId, ChapterId = r.ChapterId, FileName = r.FileName, ContentType = r.ContentType,
            Sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), SortKey = r.SortKey,
            ByteLength = data.Length, Rev = NextRev, CreatedAtUtc = r.CreatedAtUtc ?? DateTime.UtcNow,
        };
        Images[r.Id] = (meta, data);
        Emit("image", meta.Id, "create", meta.WorkId, meta);
        return meta;
    }

    public Guid CreateSnapshot(Guid device, SnapshotCreateRequest r)
    {
        if (!Chapters.ContainsKey(r.ChapterId)) throw new StubError(404, "chapter_not_found");
        var body = r.BodyJson;
        if (body is null && r.BodyGzipBase64 is { } gzip)
        {
            using var unzip = new GZipStream(new MemoryStream(Convert.FromBase64String(gzip)), CompressionMode.Decompress);
            body = new StreamReader(unzip, Encoding.UTF8).ReadToEnd();
        }
        return Keep(device, r.ChapterId, r.Trigger, r.Field, r.Title, r.MemoText, body ?? "");
    }

    /// <summary>Writes the snapshot's title, memo and body back into its chapter, each as a field change.</summary>
    public void RestoreSnapshot(Guid device, Guid id)
    {
        var s = Snapshots.GetValueOrDefault(id) ?? throw new StubError(404, "snapshot_not_found");
        var c = Live(Chapters, s.ChapterId, "chapter", x => x.DeletedAtUtc);
        if (c.Title != s.Title) ChapterField(device, new PushOp { Op = "upsert_field", Id = c.Id, Field = "title", Title = s.Title });
        if (c.MemoText != s.MemoText) ChapterField(device, new PushOp { Op = "upsert_field", Id = c.Id, Field = "memo", MemoText = s.MemoText });
        if (s.BodyJson.Length > 0 && c.BodyJson != DocOps.Canonical(s.BodyJson))
            ChapterField(device, new PushOp { Op = "upsert_field", Id = c.Id, Field = "body", BodyJson = Parse(s.BodyJson) });
    }

    public DailyStatRow UpsertStat(Guid device, DailyStatUpsert r)
    {
        var row = Stats.FirstOrDefault(x => x.WorkId == r.WorkId && x.Day == r.Day && x.DeviceId == device);
        if (row is null) Stats.Add(row = new DailyStatRow { WorkId = r.WorkId, Day = r.Day, DeviceId = device });
        (row.CharsWritten, row.LastBaseline, row.Rev) = (r.CharsWritten, r.LastBaseline, NextRev);
        Emit("stat", r.WorkId, "stat", r.WorkId, row);
        return row;
    }

    // ---------------------------------------------------------------- helpers

    private long Emit(string entity, Guid id, string field, Guid? parentId, object? value, DateTime? deletedAt = null,
        PushOpResult? conflict = null)
    {
        _changes.Add(new PullChange
        {
            Seq = ++_seq, Entity = entity, Id = id, Field = field, ParentId = parentId, Rev = _seq,
            Value = value is null ? null : JsonSerializer.SerializeToElement(value, value.GetType(), JsonCanon.Wire),
            DeletedAtUtc = deletedAt, Conflict = conflict?.Conflict ?? false, LoserSnapshotId = conflict?.LoserSnapshotId,
            LoserDeviceId = conflict?.LoserDeviceId,
        });
        foreach (var listener in Listeners) listener.TryWrite(_seq);
        return _seq;
    }

    /// <summary>
    /// A write based on an older revision than one another device wrote still wins; that device's value is kept
    /// in a snapshot (chapters) and the result names it.
    /// </summary>
    private void Conflict(PushOpResult result, Guid device, Guid id, string field, long? baseRev, long current, ChapterDetail? chapter)
    {
        if (baseRev is null || baseRev >= current || !_writers.TryGetValue((id, field), out var loser) || loser == device) return;
        result.Conflict = true;
        result.LoserDeviceId = loser;
        if (chapter is not null)
            result.LoserSnapshotId = Keep(loser, chapter.Id, "conflict", field, chapter.Title, chapter.MemoText, chapter.BodyJson);
    }

    private Guid Keep(Guid device, Guid chapterId, string trigger, string field, string title, string memo, string body)
    {
        var snapshot = new SnapshotDetail
        {
            Id = Guid.NewGuid(), ChapterId = chapterId, Trigger = trigger, Field = field, Title = title, MemoText = memo,
            BodyJson = body, CreatedAtUtc = DateTime.UtcNow, DeviceId = device,
        };
        Snapshots[snapshot.Id] = snapshot;
        return snapshot.Id;
    }

    /// <summary>
    /// Keeps a text write refused because its chapter is in the trash: the chapter with the refused value in place of
    /// the stored one. A resend of the same write finds its copy and keeps no second one.
    /// </summary>
    private void KeepRefused(Guid device, ChapterDetail c, PushOp op)
    {
        var title = op.Field == "title" ? op.Title ?? "" : c.Title;
        var memo = op.Field == "memo" ? op.MemoText ?? "" : c.MemoText;
        var body = op.Field == "body" ? Canonical(op.BodyJson) : c.BodyJson;   // kept whatever its size, then refused
        if (!Snapshots.Values.Any(s => s.ChapterId == c.Id && s.DeviceId == device && s.Trigger == "rejected"
                && s.Field == op.Field && s.Title == title && s.MemoText == memo && s.BodyJson == body))
            Keep(device, c.Id, "rejected", op.Field!, title, memo, body);
    }

    private static T Live<T>(Dictionary<Guid, T> table, Guid? id, string entity, Func<T, DateTime?> deletedAt)
    {
        if (id is null || !table.TryGetValue(id.Value, out var item)) throw new StubError(404, entity + "_not_found");
        if (deletedAt(item) is not null) throw new StubError(409, entity + "_deleted");
        return item;
    }

    private static string Canonical(JsonElement? element) =>
        DocOps.Canonical(element is { ValueKind: JsonValueKind.Object } e ? e.GetRawText() : "");

    private static string Body(JsonElement? element)
    {
        var body = Canonical(element);
        if (Encoding.UTF8.GetByteCount(body) > DocumentLimits.BodyJsonMaxBytes)
            throw new StubError(413, "body_too_large", "the body is over the size limit");
        return body;
    }

    private static JsonElement Parse(string json) =>
        JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(json) ? PlainTextDocument.EmptyJson : json);
}
