using System.Text.Json.Nodes;
using Fenlelix.Client.Local;
using Fenlelix.Client.Sync;
using Fenlelix.Contracts;

namespace Fenlelix.Client;

/// <summary>
/// Local-first orchestrator: every command writes the local store and kicks the sync engine.
/// </summary>
public sealed class Workspace : IAsyncDisposable
{
    public Workspace(LocalStore store, Guid deviceId)
    {
        Store = store;
        DeviceId = deviceId;
        Sync = new SyncEngine(store, deviceId);
    }

    public LocalStore Store { get; }
    public SyncEngine Sync { get; }
    public Guid DeviceId { get; }
    public FenlelixApiClient? Api => Sync.Api;

    /// <summary>
    /// Only the sync engine is disposed; the store passed in stays the caller's to dispose.
    /// </summary>
    public ValueTask DisposeAsync() => Sync.DisposeAsync();

    /// <summary>Last snapshot content hash per chapter.</summary>
    private readonly Dictionary<Guid, string> _lastSnapshotHash = new();

    private void Changed() => Sync.Kick();

    // ---------------------------------------------------------------- works

    public Guid CreateWork(string title, int dailyGoal = 0, int target = 0, Guid? folderId = null)
    {
        var workId = Guid.NewGuid();
        Store.CreateWork(workId, Clean(title, "새 작품"), dailyGoal, target, "work", folderId, SiblingKey(folderId, null, workId), "", null);
        AddChapter(workId);   // a new work starts with one empty chapter
        return workId;
    }

    public void UpdateWork(Guid id, string title, int dailyGoal, int target)
    {
        // Negative goals and targets are clamped to 0.
        if (Store.UpdateWork(id, Clean(title, "제목 없는 작품"), Math.Max(0, dailyGoal), Math.Max(0, target)))
            Changed();
    }

    public void DeleteWork(Guid id) { Store.DeleteWork(id); Changed(); }

    public void RestoreWork(Guid id)
    {
        RestoreAncestors(Store.GetWork(id)?.FolderId);
        Store.RestoreWork(id);
        TickStats(id, true);    // returning counts against the goal again, from a fresh baseline
        Changed();
    }

    /// <summary>Hard-delete from the app's view. Folder: subtree.</summary>
    public void Purge(string entity, Guid? id)
    {
        if (entity == "folder" && id != null)
        {
            var folders = Store.ListFolders(true);
            var works = Store.ListWorks(includeDeleted: true);
            void Walk(Guid f)
            {
                // Children are purged before the folder's own works and its row, so a folder goes
                // only after its whole subtree. Both lists are read once, including trashed items.
                foreach (var c in folders.Where(x => x.ParentId == f)) Walk(c.Id);
                foreach (var w in works.Where(x => x.FolderId == f)) Store.Purge("work", w.Id);
                Store.Purge("folder", f);
            }
            Walk(id.Value);
        }
        else Store.Purge(entity, id);
        Changed();
    }

    // ---------------------------------------------------------------- chapters

    public Guid AddChapter(Guid workId, Guid? afterChapterId = null, string? title = null)
    {
        var list = Store.ListChapters(workId);
        var id = Guid.NewGuid();
        var at = afterChapterId is null ? list.Count : list.FindIndex(c => c.Id == afterChapterId) + 1;
        // FindIndex gives -1 for a missing target, so at becomes 0; without this, a stale target
        // would insert at the front instead of the end.
        if (at <= 0 && afterChapterId != null) at = list.Count;       // stale target → append
        var key = KeyAt(workId, list, at, id);
        Store.CreateChapter(id, workId, ChapterTitle(title), key,
            "{\"type\":\"doc\",\"attrs\":{\"schema\":1},\"content\":[{\"type\":\"paragraph\"}]}", 0, "", "draft", 0);
        RebalanceIfLong(workId, key);
        Changed();
        return id;
    }

    /// <summary>Optimistic save: the editor sends the lv it loaded; a newer one means another device
    /// wrote first (the attempt is discarded, no data change).</summary>
    public WriteResult SaveBody(Guid chapterId, string rawJson, long expectedLv)
    {
        var body = DocOps.Canonical(rawJson);
        var r = Store.SetBody(chapterId, body, LocalStore.CountChars(body), expectedLv);
        if (r.Changed || r.Stale) Changed();
        return r;
    }

    public WriteResult SaveMemo(Guid chapterId, string memo, long expectedLv)
    {
        var r = Store.SetMemo(chapterId, memo, expectedLv);
        if (r.Changed || r.Stale) Changed();
        return r;
    }

    public WriteResult SaveTitle(Guid chapterId, string title, long expectedLv)
    {
        var t = (title ?? "").Trim();
        if (t.Length > DocumentLimits.TitleMaxChars) t = t[..DocumentLimits.TitleMaxChars];
        var r = Store.SetTitle(chapterId, t, expectedLv);
        if (r.Changed || r.Stale) Changed();
        return r;
    }

    public void SetStatus(Guid chapterId, string status)
    { if (Store.SetStatus(chapterId, status == "done" ? "done" : "draft")) Changed(); }

    public void SetGoal(Guid chapterId, int goal)
    { if (Store.SetGoal(chapterId, Math.Max(0, goal))) Changed(); }

    /// <summary>Move a chapter to new position index (0-based within active siblings), persisted locally.</summary>
    public void MoveChapter(Guid workId, Guid chapterId, int targetIndex)
    {
        var list = Store.ListChapters(workId);
        var from = list.FindIndex(c => c.Id == chapterId);
        if (from < 0) return;
        var item = list[from];
        list.RemoveAt(from);
        // An index past the end appends.
        targetIndex = Math.Clamp(targetIndex, 0, list.Count);
        // Indices are compared after removing the item, so dropping it back at its own index is a
        // no-op that writes nothing.
        if (targetIndex == from) return;
        string? a = targetIndex > 0 ? list[targetIndex - 1].SortKey : null;
        string? b = targetIndex < list.Count ? list[targetIndex].SortKey : null;
        // A respread is used both when no key fits between the neighbours and when the fitting key
        // is already too long.
        if (!SortKeys.TryBetween(a, b, chapterId, out var key) || SortKeys.NeedsRebalance(key))
        {
            // The item is put back at its target so the respread assigns keys to every chapter in
            // the new order.
            list.Insert(targetIndex, item);
            Rebalance(list.Select(c => c.Id).ToList());
        }
        else Store.SetSortKey(chapterId, key);
        Changed();
    }

    public Guid? Split(Guid chapterId, long expectedBodyLv, string beforeRaw, string afterRaw)
    {
        var chapter = Store.GetChapter(chapterId);
        if (chapter == null) return null;
        var list = Store.ListChapters(chapter.WorkId);
        var at = list.FindIndex(c => c.Id == chapterId) + 1;
        var newId = Guid.NewGuid();
        var key = KeyAt(chapter.WorkId, list, at, newId);
        var before = DocOps.Canonical(beforeRaw);
        var after = DocOps.Canonical(afterRaw);
        // This commits typing done up to now before the split, because the rebase after it would
        // otherwise swallow those characters uncounted.
        TickStats(chapter.WorkId, rebase: false);
        var result = Store.SplitChapter(chapterId, expectedBodyLv, before, LocalStore.CountChars(before),
            newId, SplitTitle(chapter.Title), key, after, LocalStore.CountChars(after));
        // The tick above has already committed its count; a stale split changes nothing else.
        if (result.Stale) return null;   // changed elsewhere since load; retry split
        RebalanceIfLong(chapter.WorkId, key);
        TickStats(chapter.WorkId, rebase: true);   // the new tail counts only beyond what it had here
        Changed();
        return newId;
    }

    /// <summary>Prefill for a split's second part: "<title> (이어서)", capped at 500
    /// characters. An empty title means no prefill.</summary>
    private static string SplitTitle(string title)
    {
        // A whitespace-only title counts as empty.
        if (title.Trim().Length == 0) return "";
        var candidate = title + " (이어서)";
        // Example: a 495-character title plus the 6-character suffix is 501, cut to 500, which
        // drops the closing parenthesis.
        return candidate.Length <= DocumentLimits.TitleMaxChars ? candidate : candidate[..DocumentLimits.TitleMaxChars];
    }

    public Guid? MergeWithNext(Guid chapterId)
    {
        var chapter = Store.GetChapter(chapterId);
        if (chapter == null) return null;
        var list = Store.ListChapters(chapter.WorkId);
        var at = list.FindIndex(c => c.Id == chapterId);
        // The last chapter, or one not in the active list, has nothing to merge with.
        if (at < 0 || at + 1 >= list.Count) return null;
        var next = Store.GetChapter(list[at + 1].Id)!;
        var body = DocOps.Merge(chapter.BodyJson, next.BodyJson);
        TickStats(chapter.WorkId, rebase: false);  // next's retire must count the moved chars
        Store.MergeChapters(chapter.Id, next.Id, body, LocalStore.CountChars(body), DocOps.MergeMemo(chapter.Memo, next.Memo));
        // The merged body is not new writing, so after the merge only the baseline moves.
        TickStats(chapter.WorkId, rebase: true);
        Changed();
        return chapter.Id;
    }

    public void DeleteChapter(Guid chapterId) { Store.DeleteChapter(chapterId); Changed(); }

    /// <summary>Returns false if restoring is unsafe (server has placed a newer chapter at our position).</summary>
    public bool RestoreChapter(Guid chapterId)
    {
        if (!Store.RestoreChapter(chapterId)) return false;
        var ch = Store.GetChapter(chapterId);
        // Restored text is existing text: rebasing keeps it from counting as written today.
        if (ch != null) TickStats(ch.WorkId, rebase: true);
        Changed();
        return true;
    }

    /// <summary>Sort key for an insert at index `at` in `list`; rebalances the work if the gap is gone.</summary>
    private string KeyAt(Guid workId, List<ChapterSummary> list, int at, Guid id)
    {
        string? a = at > 0 && at - 1 < list.Count ? list[at - 1].SortKey : null;
        string? b = at < list.Count ? list[at].SortKey : null;
        if (SortKeys.TryBetween(a, b, id, out var key)) return key;
        Rebalance(list.Select(c => c.Id).ToList());             // keys too long to split — respread in caller order
        // The respread rewrote every key, so the neighbours are read again; the keys held in list
        // are no longer current.
        var fresh = Store.ListChapters(workId);
        a = at > 0 && at - 1 < fresh.Count ? fresh[at - 1].SortKey : null;
        b = at < fresh.Count ? fresh[at].SortKey : null;
        // After a fresh spread a gap is expected, so the non-Try form is used.
        return SortKeys.Between(a, b, id);
    }

    private void RebalanceIfLong(Guid workId, string key)
    {
        if (SortKeys.NeedsRebalance(key)) Rebalance(Store.ListChapters(workId).Select(c => c.Id).ToList());
    }

    private void Rebalance(List<Guid> orderedIds)
    {
        var keys = SortKeys.Spread(orderedIds);
        for (var i = 0; i < orderedIds.Count; i++) Store.SetSortKey(orderedIds[i], keys[i]);
    }

    // ---------------------------------------------------------------- snapshots

    /// <summary>
    /// Capture a recovery point of the chapter's current title+memo+body. For autosave triggers,
    /// identical content as the last capture is a no-op.
    /// </summary>
    public bool QueueSnapshot(Guid chapterId, string trigger)
    {
        var chapter = Store.GetChapter(chapterId);
        if (chapter == null || chapter.DeletedAt != null) return false;
        // The \x01 separators keep field boundaries in the hash: title "ab" with memo "c" and
        // title "a" with memo "bc" hash differently.
        var hash = ContentHash.Sha256(chapter.Title + "\x01" + chapter.Memo + "\x01" + chapter.BodyJson);
        lock (_lastSnapshotHash)
        {
            // Autosave-fired triggers ("auto","blur") dedupe against the last captured content;
            // user-explicit checkpoints ("manual","close") always capture — the user asked for a save
            // point, and suppressing it would look like the button is broken.
            var autoTrigger = trigger == "auto" || trigger == "blur";
            if (autoTrigger && _lastSnapshotHash.TryGetValue(chapterId, out var last) && last == hash)
                return false;
            // Manual and close captures also record their hash, so an autosave of the same content
            // right after is deduplicated.
            _lastSnapshotHash[chapterId] = hash;
        }
        // Field "all" — a recovery point captures the whole chapter.
        Store.QueueSnapshot(new SnapshotCreateRequest
        {
            ChapterId = chapterId, Trigger = trigger, Field = "all",
            Title = chapter.Title, MemoText = chapter.Memo, BodyJson = chapter.BodyJson,
        });
        Changed();
        return true;
    }

    /// <summary>Seed the in-memory dedup baseline at editor open: the loaded content is already a saved
    /// recovery point — (re)capturing it after switching chapters would only pile up duplicates.</summary>
    public void MarkSnapshotBaseline(Guid chapterId)
    {
        var chapter = Store.GetChapter(chapterId);
        if (chapter == null) return;
        var hash = ContentHash.Sha256(chapter.Title + "\x01" + chapter.Memo + "\x01" + chapter.BodyJson);
        // TryAdd leaves an existing entry alone: a hash already recorded for this chapter in this
        // session wins over the reopened content.
        lock (_lastSnapshotHash) _lastSnapshotHash.TryAdd(chapterId, hash);
    }

    // ---------------------------------------------------------------- stats

    /// <summary>
    /// Today's per-(work, My device) stat row: written = committed + max(0, body − lastBaseline)
    /// (rebase edits only move the baseline, never count).
    /// </summary>
    public DailyProgress TickStats(Guid workId, bool rebase)
    {
        // The day is local time; the first tick after midnight starts a new row.
        var day = DateOnly.FromDateTime(DateTime.Now);
        var body = Store.WorkCharTotal(workId);
        var row = Store.GetStat(workId, day, DeviceId);
        int written, baseline;
        // The first tick of the day counts nothing and takes the current total as baseline, so
        // text that existed before today never counts toward today's goal.
        if (row == null)
        {
            written = 0;
            baseline = body;
        }
        else if (rebase)
        {
            written = row.CharsWritten;
            baseline = body;
        }
        else
        {
            // Worked example: written 120, LastBaseline 1000, body now 1150 gives written 270 and
            // baseline 1150. Deleting down to 900 adds max(0, -100) = 0 and moves the baseline to
            // 900, so retyping those 100 characters counts again.
            written = row.CharsWritten + Math.Max(0, body - row.LastBaseline);
            baseline = body;
        }
        // The row is written, and sync kicked, only when a value actually moved; an idle tick
        // stays a read.
        if (row == null || row.CharsWritten != written || row.LastBaseline != baseline)
        {
            Store.RecordMyStat(workId, day, DeviceId, written, baseline);
            Changed();
        }
        return Progress(workId);
    }

    public DailyProgress Progress(Guid workId)
    {
        var day = DateOnly.FromDateTime(DateTime.Now);
        // Progress is the sum over every device's row for the day, while each device writes only
        // its own row.
        var total = Store.StatsFor(workId, day).Sum(s => s.CharsWritten);
        return new DailyProgress(total, Store.GetWork(workId)?.DailyGoal ?? 0);
    }

    /// <summary>Title length cap (≤500 characters).</summary>
    private static string ChapterTitle(string? value)
    {
        var t = (value ?? "").Trim();
        return t.Length <= DocumentLimits.TitleMaxChars ? t : t[..DocumentLimits.TitleMaxChars];
    }

    private static string Clean(string? value, string fallback)
    {
        var trimmed = (value ?? "").Trim();
        // Empty or whitespace-only input takes the fallback title.
        if (trimmed.Length == 0) return fallback;
        return trimmed.Length <= DocumentLimits.TitleMaxChars ? trimmed : trimmed[..DocumentLimits.TitleMaxChars];
    }

    /// <summary>Create a work (or, with kind "doc", a document) pre-filled with imported chapters.
    /// No title inherits the kind default.</summary>
    public Guid ImportWork(Guid? folderId, string title, string kind,
        IReadOnlyList<ImportChapter> chapters, string memo = "", DateTime? createdAtUtc = null)
    {
        var workId = Guid.NewGuid();
        Store.CreateWork(workId, Clean(title, kind == "doc" ? "새 문서" : "새 작품"), 0, 0, kind,
            folderId, SiblingKey(folderId, null, workId), memo ?? "", createdAtUtc);
        // An empty import still gets one empty chapter, so every work holds at least one.
        var list = chapters.Count > 0 ? chapters
            : [new ImportChapter("", "{\"type\":\"doc\",\"attrs\":{\"schema\":1},\"content\":[{\"type\":\"paragraph\"}]}", "", createdAtUtc)];
        var ids = list.Select(_ => Guid.NewGuid()).ToList();
        // All chapters are new, so keys are spread in import order rather than inserted one by
        // one.
        var keys = SortKeys.Spread(ids);
        for (var i = 0; i < list.Count; i++)
        {
            var body = DocOps.Canonical(list[i].BodyJson);
            Store.CreateChapter(ids[i], workId, ChapterTitle(list[i].Title), keys[i], body,
                LocalStore.CountChars(body), list[i].Memo ?? "", "draft", 0, list[i].CreatedAtUtc);
        }
        // Imported text must not count as today's writing, so only the baseline is set.
        TickStats(workId, rebase: true);
        Changed();
        return workId;
    }

    /// <summary>Exact match of a title among live folders under a parent; null if none.</summary>
    public Guid? FindFolder(Guid? parentId, string title)
    {
        var t = title.Trim();
        // Only the query is trimmed; stored titles must match exactly, and the first of several
        // matches wins.
        return Store.ListFolders().FirstOrDefault(f => f.ParentId == parentId && f.Title == t)?.Id;
    }

    // ---------------------------------------------------------------- the shelf tree

    /// <summary>Sort key for a new sibling after `afterId` within a parent's existing siblings
    /// (the same insertion math chapters use); falls back to a respread if the gap has run out.</summary>
    private string SiblingKey(Guid? parentId, Guid? afterId, Guid newId)
    {
        var list = Store.ListSiblings(parentId);
        var at = afterId is null ? list.Count : list.FindIndex(s => s.Id == afterId) + 1;
        // Same rule as chapters: a missing afterId yields at = 0, which is turned into an append.
        if (at <= 0 && afterId != null) at = list.Count;   // stale target → append at end
        string? a = at > 0 ? list[at - 1].SortKey : null;
        string? b = at < list.Count ? list[at].SortKey : null;
        if (SortKeys.TryBetween(a, b, newId, out var key)) return key;
        // The respread keeps the current sibling order, then the list is read again for the new
        // keys.
        RespreadSiblings(parentId, list.Select(s => (s.Id, s.IsFolder)).ToList());
        list = Store.ListSiblings(parentId);
        a = at > 0 && at - 1 < list.Count ? list[at - 1].SortKey : null;
        b = at < list.Count ? list[at].SortKey : null;
        return SortKeys.Between(a, b, newId);
    }

    private void RespreadSiblings(Guid? parentId, List<(Guid Id, bool IsFolder)> ordered)
    {
        var keys = SortKeys.Spread(ordered.Select(o => o.Id).ToList());
        for (var i = 0; i < ordered.Count; i++)
        {
            // MoveFolder and MoveWork under the same parent are used here only to rewrite the sort
            // key.
            if (ordered[i].IsFolder) Store.MoveFolder(ordered[i].Id, parentId, keys[i]);
            else Store.MoveWork(ordered[i].Id, parentId, keys[i]);
        }
    }

    public Guid CreateFolder(Guid? parentId, string title, Guid? afterId = null)
    {
        var id = Guid.NewGuid();
        Store.CreateFolder(id, parentId, Clean(title, "새 폴더"), SiblingKey(parentId, afterId, id));
        Changed();
        return id;
    }

    public void RenameFolder(Guid id, string title)
    {
        if (Store.RenameFolder(id, Clean(title, "폴더"))) Changed();
    }

    /// <summary>Create a work directly inside a folder — a work always contains ≥1 chapter, made here.</summary>
    public Guid CreateWorkIn(Guid? folderId, string title, Guid? afterId = null)
    {
        var workId = Guid.NewGuid();
        Store.CreateWork(workId, Clean(title, "새 작품"), 0, 0, "work", folderId,
            SiblingKey(folderId, afterId, workId), "", null);
        AddChapter(workId);
        return workId;
    }

    /// <summary>Create a free-text document. It carries one empty chapter row.</summary>
    public Guid CreateDocument(Guid? folderId, string title, Guid? afterId = null)
    {
        var workId = Guid.NewGuid();
        Store.CreateWork(workId, Clean(title, "새 메모"), 0, 0, "doc", folderId,
            SiblingKey(folderId, afterId, workId), "", null);
        var chapterId = Guid.NewGuid();
        // A brand-new work has no chapters, so the first key needs no neighbours or rebalance.
        Store.CreateChapter(chapterId, workId, "", SortKeys.First(chapterId),
            "{\"type\":\"doc\",\"attrs\":{\"schema\":1},\"content\":[{\"type\":\"paragraph\"}]}",
            0, "", "draft", 0);
        Changed();
        return workId;
    }

    /// <summary>Create an image item with its gallery file.</summary>
    public Guid CreateImageItem(Guid? folderId, string title, byte[] data, string fileName,
        Guid? afterId = null)
    {
        // Checked before the work is created, so a rejected image leaves no empty image item
        // behind.
        CheckImage(data);
        var workId = Guid.NewGuid();
        Store.CreateWork(workId, Clean(title, "새 이미지"), 0, 0, "image", folderId,
            SiblingKey(folderId, afterId, workId), "", null);
        var chapterId = Guid.NewGuid();
        Store.CreateChapter(chapterId, workId, "", SortKeys.First(chapterId),
            "{\"type\":\"doc\",\"attrs\":{\"schema\":1},\"content\":[{\"type\":\"paragraph\"}]}",
            0, "", "draft", 0);
        // AddImage kicks sync itself, covering the work and chapter created above.
        AddImage(workId, data, fileName);
        return workId;
    }

    /// <summary>Switch a work's kind locally.</summary>
    public void SetWorkKind(Guid id, string kind)
    {
        if (Store.SetWorkKind(id, kind)) Changed();
    }

    /// <summary>"이 이미지로 바꾸기" for an image work: retire the current file(s) first
    /// and then add the new one. Content only; kind untouched.</summary>
    public Guid ReplaceImages(Guid workId, byte[] data, string fileName)
    {
        // Checked before the old files are retired, so a rejected image leaves the gallery as it
        // was.
        CheckImage(data);
        foreach (var old in Store.ListImages(workId)) Store.DeleteImage(old.Id);
        return AddImage(workId, data, fileName);
    }

    /// <summary>Move a folder or work to a new parent and index. Moving a folder into itself or
    /// one of its descendants is ignored.</summary>
    public void MoveItem(Guid id, bool isFolder, Guid? newParent, int index)
    {
        // Only folders can form a cycle; works are leaves and skip the check.
        if (isFolder && newParent is { } np && IsSelfOrDescendant(id, np)) return;
        // The moved item is left out so index counts among the other siblings, including when it
        // stays under the same parent.
        var list = Store.ListSiblings(newParent).Where(s => s.Id != id).ToList();
        index = Math.Clamp(index, 0, list.Count);
        string? a = index > 0 ? list[index - 1].SortKey : null;
        string? b = index < list.Count ? list[index].SortKey : null;
        if (!SortKeys.TryBetween(a, b, id, out var key) || SortKeys.NeedsRebalance(key))
        {
            // The respread covers every sibling under newParent, with the moved item inserted at
            // index.
            var ordered = list.Select(s => (s.Id, s.IsFolder)).ToList();
            ordered.Insert(index, (id, isFolder));
            RespreadSiblings(newParent, ordered);
        }
        else if (isFolder) Store.MoveFolder(id, newParent, key);
        else Store.MoveWork(id, newParent, key);
        Changed();
    }

    private bool IsSelfOrDescendant(Guid folderId, Guid candidate)
    {
        Guid? cur = candidate;
        for (var d = 0; cur != null && d < 256; d++)   // depth-capped: never hang on a bad tree
        {
            if (cur == folderId) return true;
            cur = Store.GetFolder(cur.Value)?.ParentId;
        }
        return false;
    }

    public void DeleteFolder(Guid id)
    {
        // Only live folders are walked; subfolders already in the Trash keep their own deleted_at
        // untouched.
        var folders = Store.ListFolders();
        var works = Store.ListWorksInTree();
        void Walk(Guid folderId)
        {
            // Works and subfolders are deleted before the folder itself, so the folder is marked
            // last.
            foreach (var w in works.Where(w => w.FolderId == folderId)) Store.DeleteWork(w.Id);
            foreach (var f in folders.Where(f => f.ParentId == folderId)) Walk(f.Id);
            Store.DeleteFolder(folderId);
        }
        Walk(id);
        Changed();
    }

    /// <summary>
    /// Restore a folder together with the items that went with it, including children that were
    /// already in the Trash (they kept their own deleted_at — restoring the folder must bring
    /// them back as well). The cascade covers items deleted within the same minute as the folder;
    /// anything detached earlier stays in the Trash for its own restore.
    /// </summary>
    public void RestoreFolder(Guid id)
    {
        var f = Store.GetFolder(id);
        if (f?.DeletedAt is not { } at) return;
        // Ancestors are restored first so the folder is never live under a trashed parent.
        RestoreAncestors(f.ParentId);   // a folder can't re-appear inside a trashed parent
        // Worked example: a folder deleted at 10:30:20 gives cutoff 10:29:20; a work deleted at
        // 10:29:50 comes back, one deleted at 10:20 stays in the Trash.
        var cutoff = at.AddMinutes(-1);
        var folders = Store.ListFolders(includeDeleted: true);
        var works = Store.ListWorks(includeDeleted: true);
        void Walk(Guid folderId)
        {
            Store.RestoreFolder(folderId);
            // A live item has a null DeletedAt, and a lifted comparison with null is false, so
            // live works are skipped and live child folders are not descended into.
            foreach (var w in works.Where(w => w.FolderId == folderId && w.DeletedAt >= cutoff))
                Store.RestoreWork(w.Id);
            foreach (var child in folders.Where(f => f.ParentId == folderId && f.DeletedAt >= cutoff))
                Walk(child.Id);
        }
        Walk(id);
        Changed();
    }

    private void RestoreAncestors(Guid? parentId)
    {
        for (var depth = 0; parentId is { } pid && depth < 256; depth++)
        {
            var parent = Store.GetFolder(pid);
            // A missing ancestor stops the walk; folders above it are left as they are.
            if (parent == null) return;
            if (parent.DeletedAt != null) Store.RestoreFolder(pid);
            parentId = parent.ParentId;
        }
    }

    // ---------------------------------------------------------------- work memo

    public WriteResult SaveWorkMemo(Guid workId, string memo, long expectedLv)
    {
        var result = Store.SetWorkMemo(workId, memo, expectedLv);
        if (result.Changed || result.Stale) Changed();
        return result;
    }

    // ---------------------------------------------------------------- images

    /// <summary>Content type by extension (jpg/jpeg/png/gif/bmp/webp/tif/tiff).</summary>
    public static string ContentTypeOf(string fileName)
        => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".tif" or ".tiff" => "image/tiff",
            _ => "application/octet-stream",
        };

    /// <summary>Add an image to the gallery queue; the file stays on disk for offline viewing.</summary>
    public Guid AddImage(Guid workId, byte[] data, string fileName, Guid? chapterId = null, DateTime? createdAt = null)
    {
        CheckImage(data);
        var id = Guid.NewGuid();
        Directory.CreateDirectory(Store.ImageDirectory);
        // The stored file is named by the image id plus the lowercased extension, so two images
        // with the same original name never collide; the original name is kept in the record.
        var path = Path.Combine(Store.ImageDirectory, id.ToString("N") + Path.GetExtension(fileName).ToLowerInvariant());
        File.WriteAllBytes(path, data);
        // With an empty gallery LastOrDefault gives null, and the key is the first one.
        var sortKey = SortKeys.AfterLast(Store.ListImages(workId).LastOrDefault()?.SortKey, id); // append at end of the gallery order
        Store.AddImage(new LocalImage(id, workId, chapterId, Path.GetFileName(fileName), ContentTypeOf(fileName),
            data.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant(),
            sortKey, 0, null, createdAt ?? DateTime.UtcNow, path));
        Changed();
        return id;
    }

    /// <summary>Client pre-validation of an image's size.</summary>
    private static void CheckImage(byte[] data)
    {
        if (data.Length == 0) throw new ArgumentException("빈 이미지", nameof(data));
        // 20 MiB is 20,971,520 bytes. The message divides as integers: 25,000,000 bytes shows as
        // 23MB.
        if (data.Length > DocumentLimits.ImageMaxBytes)
            throw new InvalidOperationException($"이미지가 너무 큽니다 ({data.Length / (1024 * 1024)}MB). 20MB까지 넣을 수 있습니다.");
    }

    public Guid AddImageFile(Guid workId, string sourcePath, Guid? chapterId = null)
        => AddImage(workId, File.ReadAllBytes(sourcePath), Path.GetFileName(sourcePath), chapterId);

    public void DeleteImage(Guid id) { Store.DeleteImage(id); Changed(); }

    /// <summary>
    /// Make sure an image's original bytes are on this device, downloading from the server once if
    /// needed. Returns the local path, or null when offline and never downloaded.
    /// </summary>
    public async Task<string?> EnsureImageFileAsync(Guid id, CancellationToken ct = default)
    {
        var img = Store.GetImage(id);
        if (img == null) return null;
        // A recorded path whose file has gone falls through to a fresh download.
        if (img.LocalPath is { } p && File.Exists(p)) return p;
        // Without an API client there is no server to fetch from, so an image that was never
        // downloaded stays unavailable.
        if (Api == null) return null;
        try
        {
            var bytes = await Api.DownloadImageAsync(id, ct);
            Directory.CreateDirectory(Store.ImageDirectory);
            // Same naming as AddImage, so a downloaded file lands where a local add would have put
            // it.
            var path = Path.Combine(Store.ImageDirectory, id.ToString("N") + Path.GetExtension(img.FileName).ToLowerInvariant());
            await File.WriteAllBytesAsync(path, bytes, ct);
            // Recording the path lets the next call return it without downloading.
            Store.SetImageLocalPath(id, path);
            return path;
        }
        // not available yet or offline
        catch (Exception ex) when (ex is FenlelixApiException or HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
