/*
 * Exercises the local Workspace and LocalStore with no server: the shelf of folders and works,
 * chapter editing with local versions, images, daily stats, snapshots, importing, zip backup,
 * reopening a store from its folder, and the outbox that queues changes for sync. Workspace calls
 * write to the store and queue outbox rows, and the tests read both back. Several tests pass the
 * local version they last saw, to show how a stale one is refused and how a current one moves
 * forward.
 */
using System.IO.Compression;
using Fenlelix.Client;
using Fenlelix.Client.Local;
using Fenlelix.Contracts;

namespace Fenlelix.Tests;

public class WorkspaceTests
{
    private static string Doc(string text) => PlainTextDocument.FromPlainText(text);

    [Fact]
    public void Shelf_folders_and_works_move_trash_restore_and_purge()
    {
        var ws = Temp.Workspace();
        var store = ws.Store;
        var top = ws.CreateFolder(null, "  장편 ");
        var inner = ws.CreateFolder(top, "");
        var work = ws.CreateWorkIn(top, "소설");
        var doc = ws.CreateDocument(null, "메모");
        // The title is trimmed, and an empty title gets the default folder name.
        Assert.Equal("장편", store.GetFolder(top)!.Title);
        Assert.Equal("새 폴더", store.GetFolder(inner)!.Title);
        // Subfolders and works share one sibling order; inner was created first, so it comes
        // first.
        Assert.Equal([inner, work], store.ListSiblings(top).Select(s => s.Id));
        // A new work always starts with one chapter.
        Assert.Single(store.ListChapters(work));
        Assert.Equal("doc", store.GetWork(doc)!.Kind);

        ws.MoveItem(work, false, top, 0);
        Assert.Equal([work, inner], store.ListSiblings(top).Select(s => s.Id));
        ws.MoveItem(top, true, inner, 0);   // into its own child: ignored
        Assert.Equal(top, store.GetFolder(inner)!.ParentId);
        // FindFolder trims the title it is given before matching.
        Assert.Equal(top, ws.FindFolder(null, " 장편"));

        ws.DeleteFolder(top);
        // Trashing a folder also trashes the work inside it, while the document at the top level
        // is untouched.
        Assert.NotNull(store.GetWork(work)!.DeletedAt);
        Assert.Empty(store.ListFolders());
        Assert.Equal([doc], store.ListWorksInTree().Select(w => w.Id));
        ws.RestoreFolder(inner);            // brings its trashed parent back, not the parent's work
        Assert.Null(store.GetFolder(top)!.DeletedAt);
        Assert.NotNull(store.GetWork(work)!.DeletedAt);
        // The work has to be restored separately.
        ws.RestoreWork(work);
        Assert.Contains(store.ListWorksInTree(), w => w.Id == work);

        // Purging the folder removes it together with its work and that work's chapters, including
        // trashed ones.
        ws.Purge("folder", top);
        Assert.Empty(store.ListFolders(includeDeleted: true));
        Assert.Null(store.GetWork(work));
        Assert.Empty(store.ListChapters(work, includeDeleted: true));
        ws.DeleteWork(doc);
        // "all" with a null id empties the trash and queues a single purge row for the whole
        // library.
        ws.Purge("all", null);
        Assert.Empty(store.ListWorks(includeDeleted: true));
        Assert.Contains(store.ListOutbox(100, false), r => r is { Kind: "purge", Entity: "all" });
    }

    [Fact]
    public void Chapters_save_move_split_merge_delete_and_restore()
    {
        var ws = Temp.Workspace();
        var store = ws.Store;
        var work = ws.CreateWork("작품");
        var first = store.ListChapters(work)[0].Id;
        var second = ws.AddChapter(work, title: "둘");
        var between = ws.AddChapter(work, first, "사이");
        // Without an anchor a chapter goes to the end; with one it is placed right after the
        // anchor.
        Assert.Equal([first, between, second], store.ListChapters(work).Select(c => c.Id));

        var lv = store.LocalVersion(first, "body");
        // Traced: a save at the current lv writes and returns lv + 1.
        var saved = ws.SaveBody(first, Doc("하나 둘"), lv);
        Assert.Equal(new WriteResult(true, false, lv + 1), saved);
        // Saving again with the old lv is refused as stale and writes nothing.
        Assert.Equal(new WriteResult(false, true, lv + 1), ws.SaveBody(first, Doc("옛 글"), lv));
        // Saving the same text at the current lv is neither written nor stale, and the version
        // stays where it was.
        Assert.Equal(new WriteResult(false, false, lv + 1), ws.SaveBody(first, Doc("하나 둘"), lv + 1));
        // "하나 둘" counts 4, so spaces are included.
        Assert.Equal(4, store.GetChapter(first)!.CharCount);

        ws.MoveChapter(work, second, 0);
        Assert.Equal([second, first, between], store.ListChapters(work).Select(c => c.Id));

        ws.SaveTitle(first, "처음", store.LocalVersion(first, "title"));
        // Split needs the current body version, which is lv + 1 after the save above.
        Assert.Null(ws.Split(first, lv, Doc("하나"), Doc("둘")));             // stale body lv
        var tail = ws.Split(first, lv + 1, Doc("하나"), Doc("둘"))!.Value;
        // The tail's title is the chapter's title plus " (이어서)", and the tail goes right after the
        // chapter that was split.
        Assert.Equal("처음 (이어서)", store.GetChapter(tail)!.Title);
        Assert.Equal([second, first, tail, between], store.ListChapters(work).Select(c => c.Id));

        ws.SaveMemo(first, "메모 1", store.LocalVersion(first, "memo"));
        ws.SaveMemo(tail, "메모 2", store.LocalVersion(tail, "memo"));
        // The earlier chapter is kept and its id returned. Bodies and memos are joined with a
        // blank line, and the next chapter is trashed.
        Assert.Equal(first, ws.MergeWithNext(first));
        Assert.Equal("하나\n\n둘", PlainTextDocument.ToPlainText(store.GetChapter(first)!.BodyJson));
        Assert.Equal("메모 1\n\n메모 2", store.GetChapter(first)!.Memo);
        Assert.NotNull(store.GetChapter(tail)!.DeletedAt);
        Assert.Null(ws.MergeWithNext(between));                                 // the last chapter

        ws.DeleteChapter(between);
        Assert.True(ws.RestoreChapter(between));
        ws.DeleteChapter(between);
        // Giving another chapter the trashed chapter's sort key takes its place in the order.
        store.SetSortKey(second, store.GetChapter(between)!.SortKey);            // its place is taken
        Assert.False(ws.RestoreChapter(between));
        // A refused restore leaves the chapter in the trash.
        Assert.NotNull(store.GetChapter(between)!.DeletedAt);
    }

    [Fact]
    public void Images_add_replace_delete_and_refuse_empty()
    {
        var ws = Temp.Workspace();
        var item = ws.CreateImageItem(null, "그림", [1, 2, 3], "a.PNG");
        Assert.True(ws.Store.GetWork(item)!.IsImage);
        var first = Assert.Single(ws.Store.ListImages(item));
        // The content type comes from the extension regardless of case, while the file name is
        // stored as given.
        Assert.Equal(("image/png", 3, "a.PNG"), (first.ContentType, first.ByteLength, first.FileName));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(first.LocalPath));

        var second = ws.AddImage(item, [4], "b.jpg");
        Assert.Equal([first.Id, second], ws.Store.ListImages(item).Select(i => i.Id));
        // ReplaceImages removes every existing picture and leaves only the new one.
        var replaced = ws.ReplaceImages(item, [5, 6], "c.gif");
        Assert.Equal([replaced], ws.Store.ListImages(item).Select(i => i.Id));
        ws.DeleteImage(replaced);
        Assert.Empty(ws.Store.ListImages(item));

        // Empty bytes throw.
        Assert.Throws<ArgumentException>(() => ws.AddImage(item, [], "x.png"));
        Assert.Throws<ArgumentException>(() => ws.CreateImageItem(null, "빈", [], "x.png"));
        // The refused CreateImageItem added no work.
        Assert.Single(ws.Store.ListWorks());
    }

    [Fact]
    public void Daily_stats_count_new_writing_only()
    {
        var ws = Temp.Workspace();
        var work = ws.CreateWork("작품", dailyGoal: 100);
        var chapter = ws.Store.ListChapters(work)[0].Id;
        ws.SaveBody(chapter, Doc("이미 있던 글"), 0);
        // "이미 있던 글" is 7 characters counting spaces and becomes the baseline, so nothing counts
        // yet.
        Assert.Equal(new DailyProgress(0, 100), ws.TickStats(work, rebase: false));   // the first tick sets the baseline
        ws.SaveBody(chapter, Doc("이미 있던 글 더"), 1);
        // 9 characters minus the baseline 7 gives 2.
        Assert.Equal(new DailyProgress(2, 100), ws.TickStats(work, rebase: false));
        ws.SaveBody(chapter, Doc("이미"), 2);
        // Shrinking to 2 characters counts nothing.
        Assert.Equal(2, ws.TickStats(work, rebase: false).Today);                      // deleting counts nothing
        ws.SaveBody(chapter, Doc("이미 붙여 넣은 긴 글"), 3);
        // The pasted text is 12 characters. rebase: true moves the baseline to 12 without
        // counting, so today stays at 2.
        Assert.Equal(2, ws.TickStats(work, rebase: true).Today);
        var stat = ws.Store.GetStat(work, DateOnly.FromDateTime(DateTime.Now), ws.DeviceId)!;
        Assert.Equal((2, 12), (stat.CharsWritten, stat.LastBaseline));
        // Four ticks leave one stat row in the outbox.
        Assert.Single(ws.Store.ListOutbox(100, false), r => r.Kind == "stat");
    }

    [Fact]
    public void Snapshots_dedupe_autosaves_but_not_manual_ones()
    {
        var ws = Temp.Workspace();
        var work = ws.CreateWork("작품");
        var chapter = ws.Store.ListChapters(work)[0].Id;
        // A baseline is marked on the unchanged body, so the following auto snapshot finds nothing
        // new.
        ws.MarkSnapshotBaseline(chapter);
        Assert.False(ws.QueueSnapshot(chapter, "auto"));
        Assert.True(ws.QueueSnapshot(chapter, "manual"));
        // Manual snapshots are queued every time, even for the same body.
        Assert.True(ws.QueueSnapshot(chapter, "manual"));
        ws.SaveBody(chapter, Doc("새 글"), 0);
        Assert.True(ws.QueueSnapshot(chapter, "blur"));
        // After the blur snapshot nothing has changed, so the auto one is skipped.
        Assert.False(ws.QueueSnapshot(chapter, "auto"));
        var rows = ws.Store.ListOutbox(100, false).Where(r => r.Kind == "snapshot").ToList();
        // The two manual rows plus the blur row.
        Assert.Equal(3, rows.Count);
        var request = JsonCanon.Deserialize<SnapshotCreateRequest>(rows[^1].Payload)!;
        Assert.Equal(("blur", "새 글"), (request.Trigger, PlainTextDocument.ToPlainText(request.BodyJson!)));
        ws.DeleteChapter(chapter);
        // A trashed chapter refuses even a manual snapshot.
        Assert.False(ws.QueueSnapshot(chapter, "manual"));
    }

    [Fact]
    public void ImportWork_fills_chapters_without_counting_them_as_written()
    {
        var ws = Temp.Workspace();
        var at = new DateTime(2023, 12, 13, 3, 46, 2, DateTimeKind.Utc);
        // A blank title falls back to the default document name, and the empty string body of "2장"
        // is stored as EmptyJson.
        var work = ws.ImportWork(null, " ", "doc", [new("1장", Doc("가나다"), "장 메모", at), new("2장", "")], "작품 메모", at);
        var w = ws.Store.GetWork(work)!;
        Assert.Equal(("새 문서", "doc", "작품 메모"), (w.Title, w.Kind, w.Memo));
        var chapters = ws.Store.ListChapterBodies(work);
        Assert.Equal(["1장", "2장"], chapters.Select(c => c.Title));
        Assert.Equal(("장 메모", 3, PlainTextDocument.EmptyJson), (chapters[0].Memo, chapters[0].CharCount, chapters[1].BodyJson));
        Assert.Equal(at, ws.Store.ChapterCreatedAt(chapters[0].Id));
        // Imported text is not counted as written today.
        Assert.Equal(0, ws.Progress(work).Today);
        // An import with no chapters still gets one empty chapter.
        Assert.Single(ws.Store.ListChapters(ws.ImportWork(null, "빈", "work", [])));
    }

    [Fact]
    public void LibraryBackup_writes_the_shelf_as_files_and_json()
    {
        var ws = Temp.Workspace();
        var folder = ws.CreateFolder(null, "폴더");
        var work = ws.CreateWorkIn(folder, "소설");
        var chapter = ws.Store.ListChapters(work)[0].Id;
        ws.SaveTitle(chapter, "첫 장", 0);
        ws.SaveBody(chapter, Doc("본문\n둘째 줄"), 0);
        ws.SaveWorkMemo(work, "구상", 0);
        ws.AddImage(work, [1, 2], "표지.png");
        var doc = ws.CreateDocument(null, "메모");
        ws.SaveBody(ws.Store.ListChapters(doc)[0].Id, Doc("메모 글"), 0);
        ws.AddImage(ws.CreateImageItem(null, "사진", [9], "p.jpg"), [8], "q.jpg");
        // Both image items share a title, yet the next assertion shows that every entry name is
        // unique.
        ws.CreateImageItem(null, "사진", [7], "r.jpg");   // the same title: each picture keeps an entry of its own
        var gone = ws.CreateWork("지운 작품");
        ws.DeleteWork(gone);

        var zipPath = Path.Combine(Temp.Dir(), "backup.zip");
        var result = LibraryBackup.Write(ws.Store, zipPath);
        Assert.Equal(new BackupResult(zipPath, 4, 4, 4, 0), result);
        using var zip = ZipFile.OpenRead(zipPath);
        var names = zip.Entries.Select(e => e.FullName).ToHashSet();
        Assert.Equal(zip.Entries.Count, names.Count);
        // Chapter files are named with a three-digit index and the chapter title, and a work's
        // pictures go under 그림. A one-chapter document becomes a single text file, and data/ holds
        // the JSON copy of the shelf.
        Assert.Superset(new HashSet<string>
        {
            "폴더/소설/000 첫 장.txt", "폴더/소설/작품 메모.txt", "폴더/소설/그림/표지.png", "메모.txt", "사진.jpg",
            "data/folders.json", "data/works.json", "읽어 보기.txt",
        }, names);
        using var text = new StreamReader(zip.GetEntry("폴더/소설/000 첫 장.txt")!.Open(), new System.Text.UTF8Encoding(false), false);
        // Text entries are written with a BOM and CRLF line ends.
        Assert.Equal("\uFEFF본문\r\n둘째 줄", text.ReadToEnd());
        // The trashed work is left out of the backup.
        Assert.DoesNotContain(names, n => n.Contains("지운"));
    }

    [Fact]
    public void A_store_reopened_from_its_folder_holds_what_was_written()
    {
        var dir = Temp.Dir();
        var ws = Temp.Workspace(dir);
        var folder = ws.CreateFolder(null, "폴더");
        var work = ws.CreateWorkIn(folder, "소설");
        var chapter = ws.Store.ListChapters(work)[0].Id;
        ws.SaveBody(chapter, Doc("남는 글"), 0);
        ws.AddImage(work, [7], "a.png");
        ws.TickStats(work, false);
        // Cursor is stored too, so it survives reopening the store.
        ws.Store.Cursor = 42;

        var again = new LocalStore(dir);
        Assert.Equal("소설", again.GetWork(work)!.Title);
        Assert.Equal(folder, again.ListFolders().Single().Id);
        Assert.Equal("남는 글", PlainTextDocument.ToPlainText(again.GetChapter(chapter)!.BodyJson));
        Assert.Equal(1, again.LocalVersion(chapter, "body"));
        Assert.Single(again.ListImages(work));
        Assert.NotNull(again.GetStat(work, DateOnly.FromDateTime(DateTime.Now), ws.DeviceId));
        Assert.Equal(42, again.Cursor);
        // The outbox, including failed rows, reads back identically.
        Assert.Equal(ws.Store.ListOutbox(100, true), again.ListOutbox(100, true));
        Assert.NotNull(again.ChapterCreatedAt(chapter));
    }

    [Fact]
    public void Outbox_folds_repeated_edits_and_keeps_a_row_edited_during_its_push()
    {
        var store = new LocalStore(Temp.Dir());
        var work = Guid.NewGuid();
        var chapter = Guid.NewGuid();
        store.CreateWork(work, "w", 0, 0, "work", null, "h", "", null);
        store.CreateChapter(chapter, work, "t", "h", PlainTextDocument.EmptyJson, 0, "", "draft", 0);
        // The create is still queued, so the title edit folds into it and raises its Ver to 2
        // instead of adding a row.
        store.SetTitle(chapter, "t2", null);                                  // folds into the queued create
        var create = Assert.Single(store.ListOutbox(10, false), r => r.EntityId == chapter);
        Assert.Equal(("create", 2), (create.Kind, create.Ver));
        // CompleteCreate takes the server revisions from the result: Rev for the title and Revs
        // for named fields such as the body.
        store.CompleteCreate(create, 2, new PushOpResult { Rev = 5, Revs = new() { ["body"] = 6 } });
        Assert.Equal((5, 6), (store.GetChapter(chapter)!.TitleRev, store.GetChapter(chapter)!.BodyRev));

        store.SetTitle(chapter, "t3", null);
        var row = Assert.Single(store.ListOutbox(10, false), r => r.EntityId == chapter);
        // The later edit becomes a field row based on title revision 5.
        Assert.Equal(("field", "title", 5L), (row.Kind, row.Field, row.BaseRev));
        store.SetTitle(chapter, "t4", null);                                  // edited while the push is out
        // Completing with the Ver seen before the new edit keeps the row. Its base moves to the
        // pushed revision 8, and its Ver becomes 2.
        store.CompleteField(row, row.Ver, 8);
        var kept = Assert.Single(store.ListOutbox(10, false), r => r.EntityId == chapter);
        Assert.Equal((8L, 2), (kept.BaseRev, kept.Ver));
        store.CompleteField(kept, kept.Ver, 9);
        // Completing with the current Ver removes the row.
        Assert.DoesNotContain(store.ListOutbox(10, false), r => r.EntityId == chapter);

        store.SetGoal(chapter, 10);
        var goal = Assert.Single(store.ListOutbox(10, false), r => r.EntityId == chapter);
        store.FailOp(goal.Seq, "bad");
        // The failed goal row no longer counts, but it stays listed with its error and appears
        // again when failed rows are included.
        Assert.Equal(1, store.OutboxCount());                                 // the work's create
        Assert.Equal("bad", Assert.Single(store.OutboxErrors()).Error);
        Assert.Equal(2, store.ListOutbox(10, true).Count);
    }
}
