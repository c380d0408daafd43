/*
 * Runs several Workspace instances against the in-process stub server, all signed in to one
 * account with different device ids, and checks what each device learns after sync rounds.
 * DeviceAsync records every RemoteChangeSet the engine raises. SyncAsync syncs the devices one
 * after another in argument order, so the order of arguments decides who pushes first. The tests
 * cover bootstrapping, concurrent body edits, trash and purge, images and stats, rejected
 * operations, a revoked device, an unreachable server and event-driven syncing.
 */
using Fenlelix.Client;
using Fenlelix.Client.Sync;
using Fenlelix.Contracts;

namespace Fenlelix.Tests;

public class SyncEngineTests
{
    private static string Doc(string text) => PlainTextDocument.FromPlainText(text);

    /// <summary>A device: its own library folder and device id, signed in to the one test account.</summary>
    private static async Task<(Workspace Ws, List<RemoteChangeSet> Seen)> DeviceAsync(Stub stub)
    {
        var ws = Temp.Workspace();
        var seen = new List<RemoteChangeSet>();
        // Subscribing before Attach ensures the change sets from the first sync are recorded too.
        ws.Sync.RemoteChanged += seen.Add;
        // Every device signs in to the same account with its own device id, so the server treats
        // them as separate devices of one user.
        ws.Sync.Attach(await stub.SignInAsync("a@b.c", ws.DeviceId), owns: true);
        return (ws, seen);
    }

    private static async Task SyncAsync(params Workspace[] devices)
    {
        // On failure the assertion message is the engine's status, which shows why the sync
        // failed.
        foreach (var ws in devices) Assert.True(await ws.Sync.SyncNowAsync(), ws.Sync.Status.ToString());
    }

    [Fact]
    public async Task A_second_device_bootstraps_then_receives_edits()
    {
        await using var stub = await Stub.StartAsync();
        var (a, aSeen) = await DeviceAsync(stub);
        var work = a.CreateWork("작품");
        var chapter = a.Store.ListChapters(work)[0].Id;
        // A fresh chapter's body is at local version 0, and SaveWorkMemo likewise starts at 0.
        a.SaveBody(chapter, Doc("첫 글"), 0);
        a.SaveWorkMemo(work, "구상", 0);
        await SyncAsync(a);
        Assert.Equal(SyncState.Online, a.Sync.Status.State);
        Assert.Equal(0, a.Sync.Status.Pending);

        var (b, bSeen) = await DeviceAsync(stub);
        await SyncAsync(b);
        // B starts with an empty store, and its last change set is flagged FullRefresh.
        Assert.True(bSeen[^1].FullRefresh);
        Assert.Equal(("작품", "구상"), (b.Store.GetWork(work)!.Title, b.Store.GetWork(work)!.Memo));
        Assert.Equal("첫 글", PlainTextDocument.ToPlainText(b.Store.GetChapter(chapter)!.BodyJson));
        // Kept to act as an editor that is still showing the first body when the edit arrives.
        var bodyLv = b.Store.LocalVersion(chapter, "body");

        a.SaveTitle(chapter, "새 제목", a.Store.LocalVersion(chapter, "title"));
        a.SaveBody(chapter, Doc("고친 글"), a.Store.LocalVersion(chapter, "body"));
        a.UpdateWork(work, "새 작품", 100, 0);
        aSeen.Clear();
        await SyncAsync(a, b);
        Assert.Empty(aSeen);                                            // its own echo changes nothing
        Assert.Equal("새 제목", b.Store.GetChapter(chapter)!.Title);
        Assert.Equal("고친 글", PlainTextDocument.ToPlainText(b.Store.GetChapter(chapter)!.BodyJson));
        Assert.Equal(("새 작품", 100), (b.Store.GetWork(work)!.Title, b.Store.GetWork(work)!.DailyGoal));
        // ChapterFields lists the changed field names; sorting them ordinally and reversing gives
        // title, then body.
        Assert.Equal(["title", "body"], bSeen[^1].ChapterFields[chapter].Order(StringComparer.Ordinal).Reverse());
        Assert.Contains(work, bSeen[^1].Works);
        // Receiving the remote body moved B's local version forward, so a save based on the old
        // version is refused as stale.
        Assert.True(b.SaveBody(chapter, Doc("옛 화면"), bodyLv).Stale);  // an editor on the old lv
    }

    [Fact]
    public async Task Both_edit_one_body_the_later_push_overwrites_and_the_other_learns_it()
    {
        await using var stub = await Stub.StartAsync();
        var (a, aSeen) = await DeviceAsync(stub);
        var work = a.CreateWork("작품");
        var chapter = a.Store.ListChapters(work)[0].Id;
        await SyncAsync(a);
        var (b, bSeen) = await DeviceAsync(stub);
        await SyncAsync(b);

        // Both devices edit from the same base. A pushes first, so B's later push is the one that
        // overwrites.
        a.SaveBody(chapter, Doc("A의 글"), a.Store.LocalVersion(chapter, "body"));
        b.SaveBody(chapter, Doc("B의 글"), b.Store.LocalVersion(chapter, "body"));
        await SyncAsync(a, b);
        Assert.Contains(bSeen.SelectMany(s => s.Notices), n => n.Kind == SyncNoticeKind.Overwrote && n.ChapterId == chapter);
        await SyncAsync(a);
        // A learns only on its next sync that its text lost, and then takes B's body.
        Assert.Contains(aSeen.SelectMany(s => s.Notices), n => n.Kind == SyncNoticeKind.ConflictLost && n.ChapterId == chapter);
        Assert.Equal("B의 글", PlainTextDocument.ToPlainText(a.Store.GetChapter(chapter)!.BodyJson));

        // The losing text is kept on the server as a snapshot with the "conflict" trigger,
        // recorded under A's device id.
        var kept = (await a.Api!.ListSnapshotsAsync(chapter))!.Single(s => s.Trigger == "conflict");
        Assert.Equal(a.DeviceId, kept.DeviceId);
        Assert.Equal("A의 글", PlainTextDocument.ToPlainText((await a.Api.GetSnapshotAsync(kept.Id))!.BodyJson));
    }

    [Fact]
    public async Task Trash_images_and_stats_reach_the_other_device()
    {
        await using var stub = await Stub.StartAsync();
        var (a, _) = await DeviceAsync(stub);
        var folder = a.CreateFolder(null, "폴더");
        var work = a.CreateWorkIn(folder, "작품");
        var second = a.AddChapter(work, title: "둘");
        await SyncAsync(a);
        var (b, bSeen) = await DeviceAsync(stub);
        await SyncAsync(b);
        Assert.Equal([folder], b.Store.ListFolders().Select(f => f.Id));

        // Deleting the folder trashes the work inside it, so on B both the chapter and the work
        // carry DeletedAt while the folder drops out of the list.
        a.DeleteChapter(second);
        a.DeleteFolder(folder);
        await SyncAsync(a, b);
        Assert.NotNull(b.Store.GetChapter(second)!.DeletedAt);
        Assert.NotNull(b.Store.GetWork(work)!.DeletedAt);
        Assert.Empty(b.Store.ListFolders());
        Assert.True(bSeen[^1].Tree);
        // The folder and the chapter are restored on A, and B gets back both chapters and the work
        // in its folder.
        a.RestoreFolder(folder);
        Assert.True(a.RestoreChapter(second));
        await SyncAsync(a, b);
        Assert.Equal((2, folder), (b.Store.ListChapters(work).Count, b.Store.ListWorksInTree().Single().FolderId!.Value));
        a.DeleteChapter(second);
        // Purge follows a trash. On B the row is then gone entirely, whereas a trash only sets
        // DeletedAt.
        a.Purge("chapter", second);
        await SyncAsync(a, b);
        Assert.Null(b.Store.GetChapter(second));

        var first = a.Store.ListChapters(work)[0].Id;
        var picture = a.AddImage(work, [1, 2, 3], "a.png", first);
        // The first tick sets the baseline. After "가나다" the next tick counts the three new
        // characters.
        a.TickStats(work, false);
        a.SaveBody(first, Doc("가나다"), a.Store.LocalVersion(first, "body"));
        a.TickStats(work, false);
        await SyncAsync(a, b);
        Assert.Contains(bSeen, s => s.Images.Contains(first));
        // B downloads the picture only when asked, then records the file path in its store.
        var path = await b.EnsureImageFileAsync(picture);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path!));
        Assert.Equal(path, b.Store.GetImage(picture)!.LocalPath);
        b.TickStats(work, false);
        b.SaveBody(first, Doc("가나다라마"), b.Store.LocalVersion(first, "body"));
        b.TickStats(work, false);
        await SyncAsync(b, a);
        // B adds 2 characters, going from 3 to 5. Both devices report 5 for today, A's 3 plus B's
        // 2, so the stats of the two devices are added together.
        Assert.Equal(5, a.Progress(work).Today);
        Assert.Equal(5, b.Progress(work).Today);

        a.DeleteFolder(folder);
        // Purging a folder also removes its work on the other device, not just the folder.
        a.Purge("folder", folder);
        await SyncAsync(a, b);
        Assert.Empty(b.Store.ListFolders(includeDeleted: true));
        Assert.Null(b.Store.GetWork(work));
    }

    [Fact]
    public async Task Rejections_revoked_devices_and_an_unreachable_server()
    {
        await using var stub = await Stub.StartAsync();
        var (a, _) = await DeviceAsync(stub);
        var work = a.CreateWork("작품");
        var two = a.AddChapter(work);
        var three = a.AddChapter(work);
        await SyncAsync(a);
        var (b, bSeen) = await DeviceAsync(stub);
        await SyncAsync(b);

        // An edit of a chapter trashed elsewhere is refused and the chapter follows the server.
        a.DeleteChapter(two);
        await SyncAsync(a);
        // B's edit was made after A's trash reached the server, so the server refuses it.
        b.SaveBody(two, Doc("B의 늦은 수정"), b.Store.LocalVersion(two, "body"));
        // A reorder against an old revision is refused and the server's order is taken.
        a.MoveChapter(work, three, 0);
        await SyncAsync(a);
        // B's move is based on an order older than the one A pushed.
        b.MoveChapter(work, three, 1);
        await SyncAsync(b);
        var notices = bSeen.SelectMany(s => s.Notices).Where(n => n.Kind == SyncNoticeKind.Rejected).ToList();
        Assert.Equal(2, notices.Count);
        Assert.NotNull(b.Store.GetChapter(two)!.DeletedAt);
        Assert.Equal(a.Store.ListChapters(work).Select(c => c.Id), b.Store.ListChapters(work).Select(c => c.Id));
        // Refused operations leave the queue instead of staying pending.
        Assert.Equal(0, b.Sync.Status.Pending);
        // The refused edit is kept once as a snapshot carrying B's device id.
        var kept = Assert.Single((await a.Api!.ListSnapshotsAsync(two))!);   // once, though B resent the edit alone
        Assert.Equal(("B의 늦은 수정", b.DeviceId), (PlainTextDocument.ToPlainText((await a.Api.GetSnapshotAsync(kept.Id))!.BodyJson), kept.DeviceId));
        // Restored elsewhere, it comes back with the server's body, not the refused edit.
        Assert.True(a.RestoreChapter(two));
        await SyncAsync(a, b);
        Assert.Equal(a.Store.GetChapter(two)!.BodyJson, b.Store.GetChapter(two)!.BodyJson);
        // A chapter whose create was refused keeps its later edits queued instead of sending them to fail.
        var big = a.AddChapter(work);
        // A 1,400,000-character body makes the server refuse the create.
        a.SaveBody(big, Doc(new string('가', 1_400_000)), a.Store.LocalVersion(big, "body"));
        await SyncAsync(a);
        a.SaveTitle(big, "큰 장", a.Store.LocalVersion(big, "title"));
        await SyncAsync(a);
        // The chapter stays locally, the failed create counts as one error, and the later title
        // edit waits as the one pending row.
        Assert.Equal((null, 1, 1), (a.Store.GetChapter(big)!.DeletedAt, a.Sync.Status.Pending, a.Sync.Status.Errors));

        await a.Api!.RevokeDeviceAsync(b.DeviceId);
        // A revoked device gets no sync, and the engine asks for a new login instead of retrying.
        Assert.False(await b.Sync.SyncNowAsync());
        Assert.Equal(SyncState.NeedsLogin, b.Sync.Status.State);
        Assert.Equal("이 기기는 계정에서 해제되었습니다. 다시 로그인해 주세요.", b.Sync.Status.Message);

        var offline = Temp.Workspace();
        offline.CreateWork("혼자");
        // Nothing listens on port 9 of the loopback address, so the connection fails.
        offline.Sync.Attach(new FenlelixApiClient(new Uri("http://127.0.0.1:9/")), owns: true);
        Assert.False(await offline.Sync.SyncNowAsync());
        Assert.Equal(SyncState.Offline, offline.Sync.Status.State);
        // Nothing was pushed, so the rows queued by CreateWork are all still pending.
        Assert.Equal(2, offline.Sync.Status.Pending);
    }

    [Fact]
    public async Task A_started_engine_syncs_on_the_server_s_event_hints()
    {
        await using var stub = await Stub.StartAsync();
        var (a, _) = await DeviceAsync(stub);
        await using var b = Temp.Workspace();
        // streaming: true lets B receive the server's event hints; Start then keeps the engine
        // running in the background.
        b.Sync.Attach(await stub.SignInAsync("a@b.c", b.DeviceId), owns: true, streaming: true);
        b.Sync.Start();
        // Waits up to 10 seconds, in 100 ms steps, for the first sync to bring B online.
        for (var i = 0; i < 100 && b.Sync.Status.State != SyncState.Online; i++) await Task.Delay(100);
        var work = a.CreateWork("작품");                                // polling waits 20 s: only a hint brings it sooner
        await SyncAsync(a);
        // Up to 15 seconds: within the 20-second polling interval, so only a hint can bring the
        // work in time.
        for (var i = 0; i < 150 && b.Store.GetWork(work) is null; i++) await Task.Delay(100);
        Assert.Equal("작품", b.Store.GetWork(work)?.Title);
    }
}
