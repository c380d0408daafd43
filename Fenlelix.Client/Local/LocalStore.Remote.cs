using System.Text.Json;
using Fenlelix.Contracts;

namespace Fenlelix.Client.Local;

/// <summary>
/// 서버 쪽 변경을 이 기기에 들이는 부분. 이미 가진 리비전은 건너뛰고, 들인 값은 리비전을 적고 로컬 버전을 올린다.
/// 아직 올리지 않은 로컬 수정이 있는 칸은 로컬 값을 남긴다 (다음 밀어 올리기가 보내고 서버가 충돌을 가른다).
/// </summary>
public sealed partial class LocalStore
{
    /// <summary>Fills the store from the server's whole state, keeping local rows the server lacks.</summary>
    public void ApplyBootstrap(BootstrapResponse bootstrap, Guid deviceId) => Locked(() =>
    {
        DeviceId = deviceId;
        foreach (var folder in bootstrap.Folders) ApplyRemoteFolder(folder, true);
        foreach (var work in bootstrap.Works) ApplyRemoteWork(work, true);
        foreach (var chapter in bootstrap.Chapters) ApplyRemoteChapter(chapter);
        foreach (var image in bootstrap.Images) ApplyRemoteImage(image);
        foreach (var stat in bootstrap.DailyStats) ApplyRemoteStat(stat);
        Cursor = bootstrap.ServerSeq;
    });

    /// <summary>
    /// One chapter field from the server, its value under the PushOp's property name in <paramref name="fields"/>.
    /// The pseudo fields "delete" and "restore" move the chapter into or out of the trash; a restore carries the whole chapter.
    /// </summary>
    public ApplyResult ApplyRemoteChapterField(Guid id, string field, JsonElement fields, long rev, DateTime? deletedAt) => Locked(() =>
    {
        if (!_t.Chapters.TryGetValue(id, out var chapter)) return new ApplyResult(ApplyOutcome.NotFound);
        if (field is "delete" or "restore")
        {
            if ((chapter.DeletedAt is null) == (deletedAt is null)) return new ApplyResult(ApplyOutcome.Skipped);
            var dropped = deletedAt is not null && DropEdits(id);
            SetDeleted("chapter", id, deletedAt);
            // A restored chapter comes back whole: each field with no queued edit takes the server's value.
            if (deletedAt is null)
                foreach (var f in ChapterFields.Where(f => !Pending(id, f, OutboxKinds.Field))) Take(chapter, f, fields);
            return new ApplyResult(ApplyOutcome.Applied, dropped, true);
        }
        if (rev <= chapter.RevOf(field)) return new ApplyResult(ApplyOutcome.Skipped);
        var queued = _t.Outbox.FirstOrDefault(r => r.EntityId == id && r.Kind == OutboxKinds.Field && r.Field == field);
        // A queued edit stays and goes with the next push; a reorder would only be refused, so the server's order wins.
        if (queued is { Error: null } && field != "sort") return new ApplyResult(ApplyOutcome.Skipped);
        if (queued is not null) CompleteOp(queued.Seq);
        if (!Take(chapter, field, fields)) return new ApplyResult(ApplyOutcome.Skipped);
        SetRev("chapter", id, field, rev);
        return new ApplyResult(ApplyOutcome.Applied, queued is not null);
    });

    /// <summary>Sets one chapter field to the server's value and raises its local version.</summary>
    private bool Take(LocalChapter chapter, string field, JsonElement fields)
    {
        switch (field)
        {
            case "title": chapter.Title = fields.GetProperty("title").GetString() ?? ""; break;
            case "status": chapter.Status = fields.GetProperty("status").GetString() ?? "draft"; break;
            case "sort": chapter.SortKey = fields.GetProperty("sortKey").GetString() ?? ""; break;
            case "memo": chapter.Memo = fields.GetProperty("memoText").GetString() ?? ""; break;
            case "goal": chapter.Goal = fields.GetProperty("goalChars").GetInt32(); break;
            case "body":
                chapter.BodyJson = DocOps.Canonical(fields.GetProperty("bodyJson").GetRawText());
                chapter.CharCount = CountChars(chapter.BodyJson);
                break;
            default: return false;
        }
        chapter.UpdatedAt = DateTime.UtcNow;
        Bump(chapter.Id, field);
        return true;
    }

    /// <summary>A whole chapter from the server: added when missing, else merged field by field.</summary>
    public ApplyResult ApplyRemoteChapter(ChapterDetail d) => Locked(() =>
    {
        if (!_t.Chapters.ContainsKey(d.Id))
        {
            var body = DocOps.Canonical(d.BodyJson);
            _t.Chapters[d.Id] = new LocalChapter
            {
                Id = d.Id, WorkId = d.WorkId, Title = d.Title, Status = d.Status, SortKey = d.SortKey, BodyJson = body,
                CharCount = CountChars(body), Memo = d.MemoText, Goal = d.GoalChars, DeletedAt = d.DeletedAtUtc,
                UpdatedAt = d.UpdatedAtUtc, TitleRev = d.TitleRev, StatusRev = d.StatusRev, SortRev = d.SortRev,
                BodyRev = d.BodyRev, MemoRev = d.MemoRev, GoalRev = d.GoalRev,
            };
            Touch("chapters");
            return new ApplyResult(ApplyOutcome.Applied, false, true);
        }
        using var bodyDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(d.BodyJson) ? PlainTextDocument.EmptyJson : d.BodyJson);
        var fields = JsonSerializer.SerializeToElement(new
        {
            title = d.Title, status = d.Status, sortKey = d.SortKey, bodyJson = bodyDoc.RootElement,
            memoText = d.MemoText, goalChars = d.GoalChars,
        });
        var revs = new[] { d.TitleRev, d.StatusRev, d.SortRev, d.BodyRev, d.MemoRev, d.GoalRev };
        var results = ChapterFields.Select((f, i) => ApplyRemoteChapterField(d.Id, f, fields, revs[i], null)).ToList();
        results.Add(ApplyRemoteChapterField(d.Id, d.DeletedAtUtc is null ? "restore" : "delete", fields, 0, d.DeletedAtUtc));
        return results.Any(r => r.Outcome == ApplyOutcome.Applied)
            ? new ApplyResult(ApplyOutcome.Applied, results.Any(r => r.LocalLost), results[^1].DeletedChanged)
            : new ApplyResult(ApplyOutcome.Skipped);
    });

    /// <summary>
    /// A work from the server. Each field group (meta, place, memo) is taken when its revision is newer (or the work
    /// comes back whole from the trash) and no local edit of it waits; a whole work also carries its trash state,
    /// and is added when missing.
    /// </summary>
    public ApplyResult ApplyRemoteWork(WorkDetail d, bool whole) => Locked(() =>
    {
        if (!_t.Works.TryGetValue(d.Id, out var old))
        {
            if (!whole) return new ApplyResult(ApplyOutcome.NotFound);
            _t.Works[d.Id] = new LocalWork(d.Id, d.Title, d.DailyGoalChars, d.TargetChars, d.MetaRev, d.DeletedAtUtc,
                d.UpdatedAtUtc, d.Kind, d.FolderId, d.SortKey, d.PlaceRev, d.MemoText, d.MemoRev);
            Created(d.Id, d.CreatedAtUtc);
            Touch("works");
            return new ApplyResult(ApplyOutcome.Applied, false, true);
        }
        var w = old;
        var back = whole && old.DeletedAt is not null && d.DeletedAtUtc is null;
        if (Newer(d.Id, "meta", d.MetaRev, w.MetaRev, back))
            w = w with { Title = d.Title, DailyGoal = d.DailyGoalChars, Target = d.TargetChars, Kind = d.Kind, MetaRev = d.MetaRev };
        if (Newer(d.Id, "place", d.PlaceRev, w.PlaceRev, back)) w = w with { FolderId = d.FolderId, SortKey = d.SortKey, PlaceRev = d.PlaceRev };
        if (Newer(d.Id, "memo", d.MemoRev, w.MemoRev, back)) w = w with { Memo = d.MemoText, MemoRev = d.MemoRev };
        var trashed = whole && (w.DeletedAt is null) != (d.DeletedAtUtc is null);
        if (trashed) w = w with { DeletedAt = d.DeletedAtUtc };
        if (w == old) return new ApplyResult(ApplyOutcome.Skipped);
        _t.Works[d.Id] = w;
        Touch("works");
        return new ApplyResult(ApplyOutcome.Applied, false, trashed);
    });

    /// <summary>A folder from the server, by the same rules as <see cref="ApplyRemoteWork"/> (title, place).</summary>
    public ApplyResult ApplyRemoteFolder(FolderDetail d, bool whole) => Locked(() =>
    {
        if (!_t.Folders.TryGetValue(d.Id, out var old))
        {
            if (!whole) return new ApplyResult(ApplyOutcome.NotFound);
            _t.Folders[d.Id] = new LocalFolder(d.Id, d.ParentId, d.Title, d.TitleRev, d.SortKey, d.PlaceRev, d.DeletedAtUtc, DateTime.UtcNow);
            Created(d.Id, d.CreatedAtUtc);
            Touch("folders");
            return new ApplyResult(ApplyOutcome.Applied, false, true);
        }
        var f = old;
        var back = whole && old.DeletedAt is not null && d.DeletedAtUtc is null;
        if (Newer(d.Id, "title", d.TitleRev, f.TitleRev, back)) f = f with { Title = d.Title, TitleRev = d.TitleRev };
        if (Newer(d.Id, "place", d.PlaceRev, f.PlaceRev, back)) f = f with { ParentId = d.ParentId, SortKey = d.SortKey, PlaceRev = d.PlaceRev };
        var trashed = whole && (f.DeletedAt is null) != (d.DeletedAtUtc is null);
        if (trashed) f = f with { DeletedAt = d.DeletedAtUtc };
        if (f == old) return new ApplyResult(ApplyOutcome.Skipped);
        _t.Folders[d.Id] = f;
        Touch("folders");
        return new ApplyResult(ApplyOutcome.Applied, false, trashed);
    });

    /// <summary>An image's metadata, with no local file yet (Workspace.EnsureImageFileAsync fetches it).</summary>
    public ApplyResult ApplyRemoteImage(ImageMeta m) => Locked(() =>
    {
        if (_t.Images.ContainsKey(m.Id)) return new ApplyResult(ApplyOutcome.Skipped);
        _t.Images[m.Id] = new LocalImage(m.Id, m.WorkId, m.ChapterId, m.FileName, m.ContentType, m.ByteLength, m.Sha256,
            m.SortKey, m.Rev, m.DeletedAtUtc, m.CreatedAtUtc, "");
        Touch("images");
        return new ApplyResult(ApplyOutcome.Applied);
    });

    /// <summary>One device's daily row; this device's own row waiting in the outbox stays as it is.</summary>
    public ApplyResult ApplyRemoteStat(DailyStatRow row) => Locked(() =>
    {
        var old = GetStat(row.WorkId, row.Day, row.DeviceId);
        if (old is not null && old.Rev >= row.Rev || Pending(row.WorkId, DayKey(row.Day), OutboxKinds.Stat))
            return new ApplyResult(ApplyOutcome.Skipped);
        if (old is not null) _t.Stats.Remove(old);
        _t.Stats.Add(new LocalStat(row.WorkId, row.Day, row.DeviceId, row.CharsWritten, row.LastBaseline, row.Rev));
        Touch("stats");
        return new ApplyResult(ApplyOutcome.Applied);
    });

    /// <summary>Trashes (or, purged, removes) an item the server no longer holds live; its queued edits go.</summary>
    public ApplyResult ApplyTombstone(string entity, Guid id, bool purged) => Locked(() =>
    {
        var changed = purged ? Remove(entity, id) : SetDeleted(entity, id, DateTime.UtcNow);
        return new ApplyResult(changed ? ApplyOutcome.Applied : ApplyOutcome.Skipped, changed && DropEdits(id), changed);
    });

    /// <summary>
    /// The server already holds this chapter: its revisions are taken, and every field whose local value differs
    /// is queued again on them.
    /// </summary>
    public void AdoptServerChapter(OutboxRow row, ChapterDetail? server) => Locked(() =>
    {
        CompleteOp(row.Seq);
        if (server is null || !_t.Chapters.TryGetValue(row.EntityId, out var c)) return;
        var differs = new[]
        {
            c.Title != server.Title, c.Status != server.Status, c.SortKey != server.SortKey,
            c.BodyJson != DocOps.Canonical(server.BodyJson), c.Memo != server.MemoText, c.Goal != server.GoalChars,
        };
        var revs = new[] { server.TitleRev, server.StatusRev, server.SortRev, server.BodyRev, server.MemoRev, server.GoalRev };
        for (var i = 0; i < ChapterFields.Length; i++)
        {
            SetRev("chapter", c.Id, ChapterFields[i], revs[i]);
            if (differs[i]) Queue(OutboxKinds.Field, "chapter", c.Id, ChapterFields[i], revs[i]);
        }
    });

    /// <summary>The server already holds this work: its meta revision is taken and the local meta goes again on it.</summary>
    public void AdoptServerWork(OutboxRow row, long metaRev) => Locked(() =>
    {
        CompleteOp(row.Seq);
        SetRev("work", row.EntityId, "meta", metaRev);
        Queue(OutboxKinds.Field, "work", row.EntityId, "meta", metaRev);
    });

    /// <summary>Taken when newer, or back whole from the trash, and no local edit of it waits.</summary>
    private bool Newer(Guid id, string field, long remote, long local, bool back)
    {
        if (remote <= local && !back || Pending(id, field, OutboxKinds.Field)) return false;
        Bump(id, field);
        return true;
    }

    private bool Pending(Guid id, string field, string kind) =>
        _t.Outbox.Any(r => r.EntityId == id && r.Kind == kind && r.Field == field && r.Error is null);

    private bool DropEdits(Guid id)
    {
        var dropped = _t.Outbox.RemoveAll(r => r.EntityId == id && r.Kind == OutboxKinds.Field) > 0;
        if (dropped) Touch("outbox");
        return dropped;
    }
}
