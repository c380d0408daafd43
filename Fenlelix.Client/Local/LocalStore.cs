/*
 * Keeps this device's library of folders, works, chapters, images and daily stats in memory, with
 * one JSON file per table in one folder, plus a state file holding the pull cursor, the outbox
 * sequence, per-field local versions and creation times. Public members that read or change the
 * tables run through Locked, which takes one reentrant lock and writes the tables marked dirty by
 * Touch only when the outermost call ends. A local edit changes a row, raises that field's local
 * version with Bump, and adds or folds an outbox row through Queue. CompleteField, CompleteCreate
 * and CompleteStat later take the server's revisions and remove a row only when its Ver has not
 * moved since the push. Trash is a DeletedAt stamp set through Mark, while Remove and PurgeTrash
 * delete rows outright.
 */
using System.Globalization;
using System.Text.Json;
using Fenlelix.Contracts;

namespace Fenlelix.Client.Local;

/// <summary>One live item of the shelf under a parent folder: a folder or a work.</summary>
public sealed record ShelfSibling(Guid Id, bool IsFolder, string SortKey);

/// <summary>
/// 이 기기의 서재. 폴더 하나에 표마다 JSON 파일(works.opf, chapters.opf, outbox.opf, stats.opf, …)을 두고,
/// 표는 메모리에 들고 있다가 바뀔 때마다 .tmp 파일을 거쳐 옮겨 쓴다. 모든 멤버는 한 잠금 안에서 돌아
/// Workspace와 동기화 엔진의 배경 작업이 함께 써도 된다.
/// </summary>
public sealed partial class LocalStore
{
    /// <summary>
    /// Order matters: ApplyRemoteChapter and AdoptServerChapter pair this array by index with
    /// revision arrays listed as title, status, sort, body, memo, goal, and CompleteCreate uses it
    /// as a chapter's field list.
    /// </summary>
    private static readonly string[] ChapterFields = ["title", "status", "sort", "body", "memo", "goal"];

    /// <summary>
    /// One lock for all table access; Monitor locks are reentrant, so a Locked body may call other
    /// Locked members on the same thread.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _folder;
    private readonly Tables _t = new();
    /// <summary>
    /// Names of tables changed since the last flush; Flush maps each name to one .opf file.
    /// </summary>
    private readonly HashSet<string> _dirty = [];
    /// <summary>
    /// Nesting depth of Locked calls. Flush runs only when it drops back to zero, so a compound
    /// change such as SplitChapter is written once, after all its steps.
    /// </summary>
    private int _depth;

    /// <summary>
    /// Each property is replaced wholesale by Load in the constructor and serialized whole by
    /// Flush.
    /// </summary>
    private sealed class Tables
    {
        public Dictionary<Guid, LocalWork> Works { get; set; } = new();
        public Dictionary<Guid, LocalFolder> Folders { get; set; } = new();
        public Dictionary<Guid, LocalChapter> Chapters { get; set; } = new();
        public Dictionary<Guid, LocalImage> Images { get; set; } = new();
        public List<LocalStat> Stats { get; set; } = new();
        /// <summary>
        /// Rows with an Error stay here but are ignored by folding in Queue, by Pending and by
        /// OutboxCount.
        /// </summary>
        public List<OutboxRow> Outbox { get; set; } = new();
        public StoreState State { get; set; } = new();
    }

    /// <summary>state.opf: the pull cursor, the outbox sequence, local versions and creation times.</summary>
    private sealed class StoreState
    {
        public long Cursor { get; set; }
        /// <summary>
        /// Last Seq handed out; Queue pre-increments it, so the first row of an empty store gets 1.
        /// </summary>
        public long NextSeq { get; set; }
        /// <summary>
        /// Local version per LvKey, raised by Bump on each local or taken edit; a key never bumped
        /// reads as 0.
        /// </summary>
        public Dictionary<string, long> Lv { get; set; } = new();
        public Dictionary<Guid, DateTime> Created { get; set; } = new();
    }

    public LocalStore(string folder)
    {
        // Resolved once, so later changes of the current directory do not move the table files.
        _folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(_folder);
        // Each Load falls back to the empty table just built when its file is missing or
        // deserializes to null.
        _t.Works = Load("works", _t.Works);
        _t.Folders = Load("folders", _t.Folders);
        _t.Chapters = Load("chapters", _t.Chapters);
        _t.Images = Load("images", _t.Images);
        _t.Stats = Load("stats", _t.Stats);
        _t.Outbox = Load("outbox", _t.Outbox);
        _t.State = Load("state", _t.State);
    }

    /// <summary>
    /// Only the path; nothing here creates the directory.
    /// </summary>
    public string ImageDirectory => Path.Combine(_folder, "images");

    /// <summary>
    /// Held in memory only: no table that Flush writes contains it.
    /// </summary>
    public Guid DeviceId { get; set; }

    /// <summary>
    /// Setting the cursor marks state dirty, so it reaches state.opf when the outermost Locked call
    /// ends.
    /// </summary>
    public long Cursor
    {
        get => Locked(() => _t.State.Cursor);
        set => Locked(() => { _t.State.Cursor = value; Touch("state"); });
    }

    /// <summary>Characters with spaces of the body's plain text.</summary>
    public static int CountChars(string bodyJson) =>
        PlainTextDocument.CountChars(PlainTextDocument.ToPlainText(bodyJson), true);

    // ---------------------------------------------------------------- works

    public void CreateWork(Guid id, string title, int dailyGoal, int target, string kind, Guid? folderId,
        string sortKey, string memo, DateTime? createdAtUtc) => Locked(() =>
    {
        // A new work starts with meta and place revisions 0 and is not trashed; its Create row
        // carries no base revision.
        _t.Works[id] = new LocalWork(id, title, dailyGoal, target, 0, null, DateTime.UtcNow, kind, folderId, sortKey, 0, memo);
        Created(id, createdAtUtc);
        Touch("works");
        // While this Create row waits, later field edits of the work fold into it (see Queue)
        // instead of adding rows.
        Queue(OutboxKinds.Create, "work", id, "", null);
    });

    /// <summary>
    /// Edit compares by record equality, so saving the same title and goals adds no outbox row and
    /// returns false.
    /// </summary>
    public bool UpdateWork(Guid id, string title, int dailyGoal, int target) =>
        Locked(() => Edit(_t.Works, "work", id, "meta", w => w.MetaRev, w => w with { Title = title, DailyGoal = dailyGoal, Target = target }));

    public bool SetWorkKind(Guid id, string kind) =>
        Locked(() => Edit(_t.Works, "work", id, "meta", w => w.MetaRev, w => w with { Kind = kind }));

    /// <summary>
    /// The result of Edit is dropped; moving an unknown id does nothing.
    /// </summary>
    public void MoveWork(Guid id, Guid? folderId, string sortKey) =>
        Locked(() => Edit(_t.Works, "work", id, "place", w => w.PlaceRev, w => w with { FolderId = folderId, SortKey = sortKey }));

    public WriteResult SetWorkMemo(Guid id, string memo, long? expectedLv) => Locked(() =>
    {
        // Optimistic check: a caller holding expectedLv 3 when the memo is at 4 gets a stale
        // result and the memo is left alone; null skips the check.
        var lv = LocalVersion(id, "memo");
        if (expectedLv is { } e && e != lv) return new WriteResult(false, true, lv);
        var changed = Edit(_t.Works, "work", id, "memo", w => w.MemoRev, w => w with { Memo = memo });
        // Read again because Edit raises the version only when the memo actually changed.
        return new WriteResult(changed, false, LocalVersion(id, "memo"));
    });

    /// <summary>
    /// Mark queues a Delete only when the work was live; deleting a trashed work does nothing.
    /// </summary>
    public void DeleteWork(Guid id) => Locked(() => Mark("work", id, true));

    public void RestoreWork(Guid id) => Locked(() => Mark("work", id, false));

    public LocalWork? GetWork(Guid id) => Locked(() => _t.Works.GetValueOrDefault(id));

    /// <summary>
    /// Ordinal ordering of sort keys, unlike the SortKeys.Compare ordering used by ListSiblings,
    /// ListChapters and ListImages.
    /// </summary>
    public List<LocalWork> ListWorks(bool includeDeleted = false) =>
        Locked(() => _t.Works.Values.Where(w => includeDeleted || w.DeletedAt is null).OrderBy(w => w.SortKey, StringComparer.Ordinal).ToList());

    /// <summary>The live works of the shelf: live themselves and under no trashed folder.</summary>
    public List<LocalWork> ListWorksInTree() => Locked(() => ListWorks().Where(w => LiveFolder(w.FolderId)).ToList());

    public DateTime? WorkCreatedAt(Guid id) => CreatedAt(id);

    /// <summary>
    /// Sums the cached CharCount of live chapters, so it is only as current as the counts given to
    /// SetBody and CreateChapter.
    /// </summary>
    public int WorkCharTotal(Guid workId) =>
        Locked(() => _t.Chapters.Values.Where(c => c.WorkId == workId && c.DeletedAt is null).Sum(c => c.CharCount));

    // ---------------------------------------------------------------- folders

    public void CreateFolder(Guid id, Guid? parentId, string title, string sortKey) => Locked(() =>
    {
        // Folders start with both revisions 0; Created with null stamps the current time.
        _t.Folders[id] = new LocalFolder(id, parentId, title, 0, sortKey, 0, null, DateTime.UtcNow);
        Created(id, null);
        Touch("folders");
        Queue(OutboxKinds.Create, "folder", id, "", null);
    });

    public bool RenameFolder(Guid id, string title) =>
        Locked(() => Edit(_t.Folders, "folder", id, "title", f => f.TitleRev, f => f with { Title = title }));

    public void MoveFolder(Guid id, Guid? parentId, string sortKey) =>
        Locked(() => Edit(_t.Folders, "folder", id, "place", f => f.PlaceRev, f => f with { ParentId = parentId, SortKey = sortKey }));

    public void DeleteFolder(Guid id) => Locked(() => Mark("folder", id, true));

    public void RestoreFolder(Guid id) => Locked(() => Mark("folder", id, false));

    public LocalFolder? GetFolder(Guid id) => Locked(() => _t.Folders.GetValueOrDefault(id));

    public List<LocalFolder> ListFolders(bool includeDeleted = false) =>
        Locked(() => _t.Folders.Values.Where(f => includeDeleted || f.DeletedAt is null).OrderBy(f => f.SortKey, StringComparer.Ordinal).ToList());

    /// <summary>
    /// Folders and works under one parent share one order by SortKeys.Compare; only each item's own
    /// DeletedAt is checked, not its ancestors'. A null parent lists the top level.
    /// </summary>
    public List<ShelfSibling> ListSiblings(Guid? parentId) => Locked(() =>
        _t.Folders.Values.Where(f => f.DeletedAt is null && f.ParentId == parentId).Select(f => new ShelfSibling(f.Id, true, f.SortKey))
            .Concat(_t.Works.Values.Where(w => w.DeletedAt is null && w.FolderId == parentId).Select(w => new ShelfSibling(w.Id, false, w.SortKey)))
            .OrderBy(s => s.SortKey, Comparer<string>.Create(SortKeys.Compare)).ToList());

    // ---------------------------------------------------------------- chapters

    public void CreateChapter(Guid id, Guid workId, string title, string sortKey, string bodyJson, int charCount,
        string memo, string status, int goal, DateTime? createdAtUtc = null) => Locked(() =>
    {
        // The caller supplies charCount; it is not computed from bodyJson here, unlike the remote
        // path, which uses CountChars. Revisions keep their defaults until CompleteCreate sets
        // them.
        _t.Chapters[id] = new LocalChapter
        {
            Id = id, WorkId = workId, Title = title, SortKey = sortKey, BodyJson = bodyJson, CharCount = charCount,
            Memo = memo, Status = status, Goal = goal, UpdatedAt = DateTime.UtcNow,
        };
        Created(id, createdAtUtc);
        Touch("chapters");
        Queue(OutboxKinds.Create, "chapter", id, "", null);
    });

    public List<ChapterSummary> ListChapters(Guid workId, bool includeDeleted = false) => Locked(() =>
        ChaptersOf(workId, includeDeleted).Select(c => new ChapterSummary(c.Id, c.WorkId, c.Title, c.Status, c.SortKey,
            c.CharCount, c.Goal, c.DeletedAt, c.UpdatedAt)).ToList());

    public List<LocalChapter> ListChapterBodies(Guid workId) => Locked(() => ChaptersOf(workId, false).ToList());

    public LocalChapter? GetChapter(Guid id) => Locked(() => _t.Chapters.GetValueOrDefault(id));

    public WriteResult SetBody(Guid id, string body, int chars, long? expectedLv) =>
        SetChapterField(id, "body", expectedLv, c => c.BodyJson == body, c => { c.BodyJson = body; c.CharCount = chars; });

    public WriteResult SetMemo(Guid id, string memo, long? expectedLv) =>
        SetChapterField(id, "memo", expectedLv, c => c.Memo == memo, c => c.Memo = memo);

    public WriteResult SetTitle(Guid id, string title, long? expectedLv) =>
        SetChapterField(id, "title", expectedLv, c => c.Title == title, c => c.Title = title);

    /// <summary>
    /// Status, goal and sort writes pass no expected version, so they never come back stale.
    /// </summary>
    public bool SetStatus(Guid id, string status) =>
        SetChapterField(id, "status", null, c => c.Status == status, c => c.Status = status).Changed;

    public bool SetGoal(Guid id, int goal) =>
        SetChapterField(id, "goal", null, c => c.Goal == goal, c => c.Goal = goal).Changed;

    public void SetSortKey(Guid id, string sortKey) =>
        SetChapterField(id, "sort", null, c => c.SortKey == sortKey, c => c.SortKey = sortKey);

    /// <summary>The first part keeps the chapter (checked against its body lv); the second becomes a new chapter.</summary>
    public WriteResult SplitChapter(Guid id, long expectedBodyLv, string before, int beforeChars,
        Guid newId, string newTitle, string sortKey, string after, int afterChars) => Locked(() =>
    {
        // Nested Locked call: the body write and the new chapter are flushed together when this
        // outer call ends.
        var result = SetBody(id, before, beforeChars, expectedBodyLv);
        // A stale body version stops the split before the second chapter exists: a caller that
        // read lv 5 while another write made it 6 gets Stale and nothing is created.
        if (result.Stale || !_t.Chapters.TryGetValue(id, out var chapter)) return result;
        CreateChapter(newId, chapter.WorkId, newTitle, sortKey, after, afterChars, "", "draft", 0);
        // Changed is forced true because a chapter was added even when the first part equals the
        // old body and SetBody changed nothing.
        return result with { Changed = true };
    });

    public void MergeChapters(Guid keepId, Guid dropId, string body, int chars, string? memo) => Locked(() =>
    {
        // No version check: the merged text overwrites whatever the kept chapter holds, and a null
        // memo becomes "".
        SetBody(keepId, body, chars, null);
        SetMemo(keepId, memo ?? "", null);
        // The dropped chapter goes to the trash and queues a Delete, so it can still be restored.
        Mark("chapter", dropId, true);
    });

    public void DeleteChapter(Guid id) => Locked(() => Mark("chapter", id, true));

    /// <summary>False, restoring nothing, when a live chapter of the work now holds its sort key.</summary>
    public bool RestoreChapter(Guid id) => Locked(() =>
    {
        if (!_t.Chapters.TryGetValue(id, out var chapter)) return false;
        // Two live chapters of one work must not share a sort key; the restore is refused rather
        // than moving either chapter.
        if (ChaptersOf(chapter.WorkId, false).Any(c => c.Id != id && c.SortKey == chapter.SortKey)) return false;
        Mark("chapter", id, false);
        return true;
    });

    /// <summary>
    /// 0 for a field never bumped; SetChapterField returns this plus one after a write.
    /// </summary>
    public long LocalVersion(Guid id, string field) => Locked(() => _t.State.Lv.GetValueOrDefault(LvKey(id, field)));

    public DateTime? ChapterCreatedAt(Guid id) => CreatedAt(id);

    // ---------------------------------------------------------------- images

    public void AddImage(LocalImage image) => Locked(() =>
    {
        _t.Images[image.Id] = image;
        Touch("images");
        // Image rows use their own kind, and Queue folds only field and stat rows, so each
        // AddImage adds a row.
        Queue(OutboxKinds.Image, "image", image.Id, "", null);
    });

    public void DeleteImage(Guid id) => Locked(() => Mark("image", id, true));

    public LocalImage? GetImage(Guid id) => Locked(() => _t.Images.GetValueOrDefault(id));

    public List<LocalImage> ListImages(Guid workId) => Locked(() =>
        _t.Images.Values.Where(i => i.WorkId == workId && i.DeletedAt is null)
            .OrderBy(i => i.SortKey, Comparer<string>.Create(SortKeys.Compare)).ToList());

    /// <summary>
    /// Local only: the file path is recorded with no version bump and no outbox row.
    /// </summary>
    public void SetImageLocalPath(Guid id, string path) => Locked(() =>
    {
        if (!_t.Images.TryGetValue(id, out var image)) return;
        _t.Images[id] = image with { LocalPath = path };
        Touch("images");
    });

    // ---------------------------------------------------------------- stats

    public LocalStat? GetStat(Guid workId, DateOnly day, Guid deviceId) =>
        Locked(() => _t.Stats.FirstOrDefault(s => s.WorkId == workId && s.Day == day && s.DeviceId == deviceId));

    public List<LocalStat> StatsFor(Guid workId, DateOnly day) =>
        Locked(() => _t.Stats.Where(s => s.WorkId == workId && s.Day == day).ToList());

    public void RecordMyStat(Guid workId, DateOnly day, Guid deviceId, int written, int baseline) => Locked(() =>
    {
        // The row is replaced, keeping the last server revision (0 for a new day) that
        // ApplyRemoteStat compares against.
        var old = GetStat(workId, day, deviceId);
        if (old is not null) _t.Stats.Remove(old);
        _t.Stats.Add(new LocalStat(workId, day, deviceId, written, baseline, old?.Rev ?? 0));
        Touch("stats");
        // Keyed by work and day only; recording the same day again while the row waits raises its
        // Ver instead of adding a row.
        Queue(OutboxKinds.Stat, "stat", workId, DayKey(day), null);
    });

    // ---------------------------------------------------------------- snapshots, purge

    public void QueueSnapshot(SnapshotCreateRequest request) => Locked(() =>
        Queue(OutboxKinds.Snapshot, "chapter", request.ChapterId, request.Field, null, JsonSerializer.Serialize(request, JsonCanon.Wire)));

    /// <summary>Removes for good; "all" with no id empties the trash.</summary>
    public void Purge(string entity, Guid? id) => Locked(() =>
    {
        // With no id, any entity name empties the whole trash, not only that entity's items.
        if (entity == "all" || id is null) PurgeTrash();
        else Remove(entity, id.Value);
        // The Purge row carries Guid.Empty when no id was given.
        Queue(OutboxKinds.Purge, entity, id ?? Guid.Empty, "", null);
    });

    // ---------------------------------------------------------------- outbox

    public int OutboxCount() => Locked(() => _t.Outbox.Count(r => r.Error is null));

    public List<OutboxRow> OutboxErrors() => Locked(() => _t.Outbox.Where(r => r.Error is not null).ToList());

    /// <summary>
    /// Ordered by Seq, so rows come out in the order they were queued.
    /// </summary>
    public List<OutboxRow> ListOutbox(int limit, bool includeErrors) =>
        Locked(() => _t.Outbox.Where(r => includeErrors || r.Error is null).OrderBy(r => r.Seq).Take(limit).ToList());

    public void CompleteOp(long seq) => Locked(() =>
    {
        // Marks the outbox only when a row matched, so completing an unknown Seq writes nothing.
        if (_t.Outbox.RemoveAll(r => r.Seq == seq) > 0) Touch("outbox");
    });

    /// <summary>
    /// An errored row stays for OutboxErrors but no longer counts as pending, so a new edit of the
    /// field queues a fresh row.
    /// </summary>
    public void FailOp(long seq, string error) => Locked(() => Replace(seq, r => r with { Error = error }));

    public void CompleteCreate(OutboxRow row, int ver, PushOpResult result) => Locked(() =>
    {
        // Folders, and any other entity, fall back to title and place.
        string[] fields = row.Entity switch { "chapter" => ChapterFields, "work" => ["meta", "place", "memo"], _ => ["title", "place"] };
        // Each field takes its own revision from Revs when present, else the single Rev: Revs
        // {body: 3} with Rev 1 gives body 3 and every other field 1.
        foreach (var field in fields)
            SetRev(row.Entity, row.EntityId, field, result.Revs?.GetValueOrDefault(field, result.Rev) ?? result.Rev);
        // No base revision is passed, so if edits folded into the create during the push, the row
        // stays unchanged as a create.
        Finish(row, ver, null);
    });

    public void CompleteField(OutboxRow row, int ver, long rev) => Locked(() =>
    {
        // The revision is set first, so the chapter and any row kept by Finish agree on the
        // server's revision.
        SetRev(row.Entity, row.EntityId, row.Field, rev);
        // Example: pushed at Ver 1, an edit during the push raised it to 2, and the server
        // answered rev 7: the row stays with BaseRev 7 for the next push.
        Finish(row, ver, rev);
    });

    public void CompleteImageUpload(OutboxRow row, ImageMeta remote) => Locked(() =>
    {
        if (_t.Images.TryGetValue(row.EntityId, out var image))
        {
            _t.Images[image.Id] = image with { Rev = remote.Rev };
            Touch("images");
        }
        // Removed without comparing Ver.
        CompleteOp(row.Seq);
    });

    public void CompleteStat(OutboxRow row, int ver, long rev, Guid deviceId) => Locked(() =>
    {
        // row.Field holds the DayKey written by RecordMyStat, so the same invariant format parses
        // back.
        var day = DateOnly.ParseExact(row.Field, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Only this device's row takes the revision; Finish then drops the outbox row unless a
        // newer record raised its Ver.
        if (GetStat(row.EntityId, day, deviceId) is { } stat)
        {
            _t.Stats[_t.Stats.IndexOf(stat)] = stat with { Rev = rev };
            Touch("stats");
        }
        Finish(row, ver, rev);
    });

    // ---------------------------------------------------------------- helpers

    private T Locked<T>(Func<T> body)
    {
        lock (_gate)
        {
            _depth++;
            // The finally flushes even when body throws, so changes made before the exception are
            // still written.
            try { return body(); }
            finally { if (--_depth == 0) Flush(); }
        }
    }

    /// <summary>
    /// Lets void bodies share the same depth count and flush path.
    /// </summary>
    private void Locked(Action body) => Locked(() => { body(); return 0; });

    /// <summary>
    /// Only records names; nothing is written until Flush.
    /// </summary>
    private void Touch(params string[] tables) => _dirty.UnionWith(tables);

    /// <summary>Writes each changed table through a .tmp file moved over the old one.</summary>
    private void Flush()
    {
        // The name "state", and any name not listed, maps to StoreState.
        foreach (var table in _dirty)
        {
            object value = table switch
            {
                "works" => _t.Works, "folders" => _t.Folders, "chapters" => _t.Chapters, "images" => _t.Images,
                "stats" => _t.Stats, "outbox" => _t.Outbox, _ => _t.State,
            };
            var path = Path.Combine(_folder, table + ".opf");
            // A failed write leaves at most a partial .tmp file; the table file itself is replaced
            // in one step by the move.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, JsonCanon.Wire));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        // If a write throws, this is not reached and the names stay dirty, so the next outermost
        // Locked exit writes them again.
        _dirty.Clear();
    }

    private T Load<T>(string table, T empty)
    {
        var path = Path.Combine(_folder, table + ".opf");
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonCanon.Wire) ?? empty : empty;
    }

    /// <summary>
    /// "N" format is 32 hex digits with no hyphens, followed by "/" and the field name.
    /// </summary>
    private static string LvKey(Guid id, string field) => id.ToString("N") + "/" + field;

    private static string DayKey(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private void Bump(Guid id, string field)
    {
        var key = LvKey(id, field);
        // A missing key starts at 0, so the first bump gives 1.
        _t.State.Lv[key] = _t.State.Lv.GetValueOrDefault(key) + 1;
        Touch("state");
    }

    private void Created(Guid id, DateTime? at)
    {
        // Null means now; the remote path passes the server's creation time instead.
        _t.State.Created[id] = at ?? DateTime.UtcNow;
        Touch("state");
    }

    private DateTime? CreatedAt(Guid id) => Locked(() => _t.State.Created.TryGetValue(id, out var at) ? at : (DateTime?)null);

    /// <summary>
    /// Lazy sequence over the live dictionary; callers enumerate it inside the lock.
    /// </summary>
    private IEnumerable<LocalChapter> ChaptersOf(Guid workId, bool includeDeleted) =>
        _t.Chapters.Values.Where(c => c.WorkId == workId && (includeDeleted || c.DeletedAt is null))
            .OrderBy(c => c.SortKey, Comparer<string>.Create(SortKeys.Compare));

    private bool LiveFolder(Guid? id)
    {
        // A null id is the top level and counts as live. Each step checks one folder and moves to
        // its parent; a missing or trashed folder gives false. A chain still going after 256
        // steps, as a cycle would be, counts as live.
        for (var depth = 0; id is { } cur && depth < 256; depth++)
        {
            if (!_t.Folders.TryGetValue(cur, out var folder) || folder.DeletedAt is not null) return false;
            id = folder.ParentId;
        }
        return true;
    }

    /// <summary>
    /// Queues one row. A field or stat edit while a row for the same field (or the entity's create) waits
    /// adds no row: it raises that row's Ver.
    /// </summary>
    private void Queue(string kind, string entity, Guid id, string field, long? baseRev, string payload = "")
    {
        // State is marked too because a new row advances NextSeq.
        Touch("outbox", "state");
        if (kind is OutboxKinds.Field or OutboxKinds.Stat)
        {
            // Matches the first error-free row of this entity and id that has the same kind and
            // field, or is its Create; the new edit's base revision is dropped because that row
            // keeps its own.
            var at = _t.Outbox.FindIndex(r => r.Error is null && r.EntityId == id && r.Entity == entity
                && (r.Kind == kind && r.Field == field || r.Kind == OutboxKinds.Create));
            if (at >= 0)
            {
                // Example: CreateChapter queues a Create at Ver 1; a title edit before the push
                // raises it to Ver 2, and a push answer made at Ver 1 leaves the row in place.
                _t.Outbox[at] = _t.Outbox[at] with { Ver = _t.Outbox[at].Ver + 1 };
                return;
            }
        }
        _t.Outbox.Add(new OutboxRow(++_t.State.NextSeq, kind, entity, id, field, baseRev, payload, 1, null));
    }

    private void Replace(long seq, Func<OutboxRow, OutboxRow> change)
    {
        // An unknown Seq is ignored, so failing a row that was already completed does nothing.
        var at = _t.Outbox.FindIndex(r => r.Seq == seq);
        if (at < 0) return;
        _t.Outbox[at] = change(_t.Outbox[at]);
        Touch("outbox");
    }

    /// <summary>The current Ver removes the row; an older one keeps it, now based on the server's revision.</summary>
    private void Finish(OutboxRow row, int ver, long? rev)
    {
        var current = _t.Outbox.FirstOrDefault(r => r.Seq == row.Seq);
        // A row already gone counts as done; otherwise the Ver captured at push time decides
        // whether later edits are still waiting.
        if (current is null || current.Ver == ver) CompleteOp(row.Seq);
        else if (rev is not null) Replace(row.Seq, r => r with { BaseRev = rev });
    }

    private bool Edit<T>(Dictionary<Guid, T> table, string entity, Guid id, string field, Func<T, long> rev, Func<T, T> edit)
        where T : class
    {
        // A missing id or no change returns false with no version bump and no outbox row.
        if (!table.TryGetValue(id, out var old)) return false;
        var next = edit(old);
        if (next.Equals(old)) return false;
        table[id] = next;
        Touch(entity + "s");
        Bump(id, field);
        // The base revision is the one before the edit; revisions change only through SetRev.
        Queue(OutboxKinds.Field, entity, id, field, rev(old));
        return true;
    }

    private WriteResult SetChapterField(Guid id, string field, long? expectedLv, Func<LocalChapter, bool> same,
        Action<LocalChapter> write) => Locked(() =>
    {
        // Read before the lookup, so a missing chapter still reports its version.
        var lv = LocalVersion(id, field);
        // A missing chapter is not reported stale; Changed and Stale are both false.
        if (!_t.Chapters.TryGetValue(id, out var chapter)) return new WriteResult(false, false, lv);
        if (expectedLv is { } e && e != lv) return new WriteResult(false, true, lv);
        // An identical value adds no bump and no row, and the version returned stays the same.
        if (same(chapter)) return new WriteResult(false, false, lv);
        // LocalChapter is changed in place, whereas works and folders are replaced as new records.
        write(chapter);
        chapter.UpdatedAt = DateTime.UtcNow;
        Touch("chapters");
        Bump(id, field);
        Queue(OutboxKinds.Field, "chapter", id, field, chapter.RevOf(field));
        // Bump just added one, so lv + 1 is the new local version.
        return new WriteResult(true, false, lv + 1);
    });

    private void SetRev(string entity, Guid id, string field, long rev)
    {
        // Chapter revisions are set on the object in place; an unknown field name changes nothing
        // but still marks the table.
        if (entity == "chapter" && _t.Chapters.TryGetValue(id, out var c))
        {
            switch (field)
            {
                case "title": c.TitleRev = rev; break;
                case "status": c.StatusRev = rev; break;
                case "sort": c.SortRev = rev; break;
                case "body": c.BodyRev = rev; break;
                case "memo": c.MemoRev = rev; break;
                case "goal": c.GoalRev = rev; break;
            }
        }
        else if (entity == "work" && _t.Works.TryGetValue(id, out var w))
            _t.Works[id] = field switch
            {
                "meta" => w with { MetaRev = rev }, "place" => w with { PlaceRev = rev }, "memo" => w with { MemoRev = rev }, _ => w,
            };
        else if (entity == "folder" && _t.Folders.TryGetValue(id, out var f))
            _t.Folders[id] = field == "title" ? f with { TitleRev = rev } : field == "place" ? f with { PlaceRev = rev } : f;
        else return;
        // Reached only when the item exists; entity + "s" gives the table name, such as
        // "chapters".
        Touch(entity + "s");
    }

    /// <summary>Moves an item into the trash or out of it; queues the delete or restore when it changed.</summary>
    private void Mark(string entity, Guid id, bool deleted)
    {
        // Queues only on a real change, so deleting a trashed item or restoring a live one adds no
        // row.
        if (SetDeleted(entity, id, deleted ? DateTime.UtcNow : null))
            Queue(deleted ? OutboxKinds.Delete : OutboxKinds.Restore, entity, id, "", null);
    }

    private bool SetDeleted(string entity, Guid id, DateTime? at)
    {
        switch (entity)
        {
            // Each case applies only when the trash state actually flips; otherwise default
            // returns false and nothing is marked.
            case "work" when _t.Works.TryGetValue(id, out var w) && (w.DeletedAt is null) != (at is null):
                _t.Works[id] = w with { DeletedAt = at };
                break;
            case "folder" when _t.Folders.TryGetValue(id, out var f) && (f.DeletedAt is null) != (at is null):
                _t.Folders[id] = f with { DeletedAt = at };
                break;
            case "chapter" when _t.Chapters.TryGetValue(id, out var c) && (c.DeletedAt is null) != (at is null):
                c.DeletedAt = at;
                break;
            case "image" when _t.Images.TryGetValue(id, out var i) && (i.DeletedAt is null) != (at is null):
                _t.Images[id] = i with { DeletedAt = at };
                break;
            default:
                return false;
        }
        Touch(entity + "s");
        return true;
    }

    /// <summary>Removes one item for good; a work takes its chapters, images and stats with it.</summary>
    private bool Remove(string entity, Guid id)
    {
        // All five tables are marked first, even when nothing is removed.
        Touch("works", "folders", "chapters", "images", "stats");
        switch (entity)
        {
            case "work" when _t.Works.Remove(id):
                // Copied with ToList first because a dictionary cannot change while it is being
                // enumerated.
                foreach (var c in _t.Chapters.Values.Where(c => c.WorkId == id).ToList()) _t.Chapters.Remove(c.Id);
                foreach (var i in _t.Images.Values.Where(i => i.WorkId == id).ToList()) _t.Images.Remove(i.Id);
                _t.Stats.RemoveAll(s => s.WorkId == id);
                return true;
            // Only the folder itself goes; child folders and works keep their ParentId and
            // FolderId.
            case "folder": return _t.Folders.Remove(id);
            case "chapter": return _t.Chapters.Remove(id);
            case "image": return _t.Images.Remove(id);
            default: return false;
        }
    }

    private void PurgeTrash()
    {
        // Works go first, taking their chapters and images with them; trashed chapters of live
        // works go in the next pass.
        foreach (var w in _t.Works.Values.Where(w => w.DeletedAt is not null).ToList()) Remove("work", w.Id);
        foreach (var c in _t.Chapters.Values.Where(c => c.DeletedAt is not null).ToList()) Remove("chapter", c.Id);
        foreach (var f in _t.Folders.Values.Where(f => f.DeletedAt is not null).ToList()) Remove("folder", f.Id);
        foreach (var i in _t.Images.Values.Where(i => i.DeletedAt is not null).ToList()) Remove("image", i.Id);
    }
}
