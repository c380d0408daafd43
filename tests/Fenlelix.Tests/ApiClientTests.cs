/*
 * Runs FenlelixApiClient end to end against a stub sync server that each test starts for itself
 * and disposes when it ends, so every test begins with no accounts, tokens or data. Most tests
 * sign in through the stub's helper, seed one work holding one chapter with SeedAsync, and then
 * drive one area of the API: sign-up and login, pairing and tokens, push and pull, event hints,
 * snapshots, stats and images, split, merge and trash, or devices. Failures are checked through
 * the StatusCode and Error that FenlelixApiException carries. Because they go through
 * Assert.ThrowsAsync, a call that unexpectedly succeeds fails the test.
 */
using System.Text;
using System.Text.Json;
using Fenlelix.Client;
using Fenlelix.Contracts;

namespace Fenlelix.Tests;

public class ApiClientTests
{
    /// <summary>
    /// Clone detaches the element from its JsonDocument, so it stays usable inside push ops after
    /// this method returns.
    /// </summary>
    private static JsonElement Body(string text) => JsonDocument.Parse(PlainTextDocument.FromPlainText(text)).RootElement.Clone();

    /// <summary>Pushes a work with one chapter and returns their ids.</summary>
    private static async Task<(Guid Work, Guid Chapter)> SeedAsync(FenlelixApiClient api, string text = "본문")
    {
        // The client picks both ids itself, and the two create ops name them. The chapter's WorkId
        // points at the work created in the same push.
        var (work, chapter) = (Guid.NewGuid(), Guid.NewGuid());
        var response = await api.PushAsync(new PushRequest
        {
            DeviceId = api.DeviceId,
            Ops =
            [
                new() { Op = "create", Entity = "work", Id = work, Title = "작품", Kind = "work", SortKey = "h" },
                new() { Op = "create", Entity = "chapter", Id = chapter, WorkId = work, Title = "1장", SortKey = "h", BodyJson = Body(text) },
            ],
        });
        // Every op must report "ok". A seed that fails stops the test here, not at some later and
        // less clear assertion.
        Assert.All(response.Results, r => Assert.Equal("ok", r.Status));
        return (work, chapter);
    }

    [Fact]
    public async Task Sign_up_register_login_and_a_wrong_password()
    {
        // `await using` stops the stub server when the test ends, even if an assertion throws.
        await using var stub = await Stub.StartAsync();
        using var api = new FenlelixApiClient(stub.Url);
        Assert.True(await api.PingAsync());
        // A fresh stub has no accounts, so HasUsers is false until the register call below.
        Assert.False((await api.SignupStatusAsync()).HasUsers);
        var device = Guid.NewGuid();
        var registered = await api.RegisterAsync(new RegisterRequest("a@b.c", "pw", device, "노트북"));
        Assert.Equal(("a@b.c", device), (registered.Email, registered.DeviceId));
        Assert.True((await api.SignupStatusAsync()).HasUsers);

        // A second client with no session logs in with the same device id. It must get the
        // registered user id and keep the response as its Session.
        using var again = new FenlelixApiClient(stub.Url);
        var login = await again.LoginAsync(new LoginRequest("a@b.c", "pw", device, "노트북"));
        Assert.Equal(registered.UserId, login.UserId);
        Assert.Equal(login, again.Session);
        // The wrong password gives 401 invalid_credentials. Registering an email that already has
        // an account gives email_taken.
        var wrong = await Assert.ThrowsAsync<FenlelixApiException>(() => again.LoginAsync(new LoginRequest("a@b.c", "nope", device, "x")));
        Assert.Equal((401, "invalid_credentials"), (wrong.StatusCode, wrong.Error));
        var taken = await Assert.ThrowsAsync<FenlelixApiException>(() => again.RegisterAsync(new RegisterRequest("a@b.c", "pw", device, "x")));
        Assert.Equal("email_taken", taken.Error);
    }

    [Fact]
    public async Task Pairing_credentials_refresh_and_token_expiry()
    {
        // The credential change further down passes "pw" as the current password, which is the
        // password this helper's account must have.
        await using var stub = await Stub.StartAsync();
        using var api = await stub.SignInAsync("a@b.c");
        var code = await api.CreatePairingCodeAsync();
        using var second = new FenlelixApiClient(stub.Url);
        // A code made by the signed-in device is claimed by a client with no session under a new
        // device id, and the claim signs it in as the same user.
        var paired = await second.PairAsync(new PairClaimRequest(code.Code, Guid.NewGuid(), "폰"));
        Assert.Equal(api.Session!.UserId, paired.UserId);
        // A code works only once. The first claim consumes it, so the second claim is refused.
        await Assert.ThrowsAsync<FenlelixApiException>(() => second.PairAsync(new PairClaimRequest(code.Code, Guid.NewGuid(), "또")));

        // Positionally the request holds the new email, the new password, then the current
        // password. Here only the current password is wrong.
        var bad = await Assert.ThrowsAsync<FenlelixApiException>(() => api.ChangeCredentialsAsync(new ChangeCredentialsRequest("n@b.c", "new", "wrong")));
        Assert.Equal("invalid_credentials", bad.Error);
        await api.ChangeCredentialsAsync(new ChangeCredentialsRequest("n@b.c", "new", "pw"));
        using var third = new FenlelixApiClient(stub.Url);
        // After the change, only the new email and password sign in.
        Assert.Equal("n@b.c", (await third.LoginAsync(new LoginRequest("n@b.c", "new", Guid.NewGuid(), "x"))).Email);

        // Refresh issues a new token and drops the old one. The client built with the old token at
        // the end therefore gets 401.
        var old = api.Token;
        var refreshed = await api.RefreshAsync();
        Assert.NotEqual(old, refreshed.Token);
        // TokenExpiry reads the expiry out of the token's middle part. That part holds whole Unix
        // seconds, so it matches ExpiresAtUtc only to within a second.
        Assert.Equal(refreshed.ExpiresAtUtc, FenlelixApiClient.TokenExpiry(refreshed.Token)!.Value, TimeSpan.FromSeconds(1));
        Assert.True(FenlelixApiClient.TokenExpiry(refreshed.Token) > DateTime.UtcNow.AddDays(30));
        // A string with no dot-separated parts, or with a payload that does not decode, gives null
        // instead of throwing.
        Assert.Null(FenlelixApiClient.TokenExpiry("garbage"));
        Assert.Null(FenlelixApiClient.TokenExpiry("a.!!!.c"));
        using var stale = new FenlelixApiClient(stub.Url);
        stale.SetToken(old);
        Assert.Equal(401, (await Assert.ThrowsAsync<FenlelixApiException>(() => stale.ListWorksAsync())).StatusCode);
    }

    [Fact]
    public async Task Push_pull_bootstrap_and_listings()
    {
        await using var stub = await Stub.StartAsync();
        using var api = await stub.SignInAsync("a@b.c");
        var (work, chapter) = await SeedAsync(api);
        // Conflict must be false below, so 2 has to be the chapter body's current revision after
        // the create in SeedAsync.
        var edit = await api.PushAsync(new PushRequest
        {
            Ops = [new() { Op = "upsert_field", Entity = "chapter", Id = chapter, Field = "body", BaseRev = 2, BodyJson = Body("고친 글") }],
        });
        var rev = edit.Results[0].Rev;
        Assert.False(edit.Results[0].Conflict);

        // Since 0, page 1, page size 2. Three changes exist: the two creates and the body edit.
        // The first page holds the two creates, so HasMore is true, NextSince is 2 and ServerSeq
        // is 3.
        var page = await api.PullAsync(0, 1, 2);
        Assert.Equal((true, 2L, 3L), (page.HasMore, page.NextSince, page.ServerSeq));
        Assert.Equal(["create", "create"], page.Changes.Select(c => c.Field));
        // Pulling from NextSince 2 returns only the body edit. It carries the revision from the
        // push result, and its ParentId is the work.
        var rest = await api.PullAsync(page.NextSince);
        var change = Assert.Single(rest.Changes);
        Assert.Equal(("chapter", chapter, "body", rev, work), (change.Entity, change.Id, change.Field, change.Rev, change.ParentId!.Value));
        Assert.Equal("고친 글", PlainTextDocument.ToPlainText(change.Value!.Value.GetProperty("bodyJson").GetRawText()));
        Assert.False(rest.HasMore);

        var boot = await api.BootstrapAsync();
        // Bootstrap reports the same latest sequence, 3, as the pull, together with the one work
        // and the one chapter.
        Assert.Equal((3L, work, chapter), (boot.ServerSeq, boot.Works.Single().Id, boot.Chapters.Single().Id));
        Assert.Equal(work, (await api.ListWorksAsync())!.Single().Id);
        var listed = (await api.ListChaptersAsync(work))!.Single();
        // CharCount is 4 because "고친 글" counts two letters, a space and a letter.
        Assert.Equal((chapter, 4, rev), (listed.Id, listed.CharCount, listed.BodyRev));
        Assert.Equal("고친 글", PlainTextDocument.ToPlainText((await api.GetChapterAsync(chapter))!.BodyJson));
        Assert.Equal(404, (await Assert.ThrowsAsync<FenlelixApiException>(() => api.GetChapterAsync(Guid.NewGuid()))).StatusCode);
    }

    [Fact]
    public async Task Push_errors_and_conflicts()
    {
        await using var stub = await Stub.StartAsync();
        using var a = await stub.SignInAsync("a@b.c");
        using var b = await stub.SignInAsync("a@b.c");
        var (work, chapter) = await SeedAsync(a);
        // b writes the title against base revision 1 after a's seed. The result flags a conflict,
        // names a's device as the loser and points to a snapshot.
        var lost = await b.PushAsync(new PushRequest { Ops = [new() { Op = "upsert_field", Entity = "chapter", Id = chapter, Field = "title", BaseRev = 1, Title = "B" }] });
        var result = lost.Results[0];
        Assert.Equal((true, a.DeviceId), (result.Conflict, result.LoserDeviceId));
        var kept = (await a.GetSnapshotAsync(result.LoserSnapshotId!.Value))!;
        // That snapshot keeps a's title "1장" under trigger "conflict". a can read it because both
        // clients share the account.
        Assert.Equal(("1장", "conflict"), (kept.Title, kept.Trigger));

        // These ops make the whole push fail with an exception, not just a per-op result.
        async Task<FenlelixApiException> Refused(PushOp op) =>
            await Assert.ThrowsAsync<FenlelixApiException>(() => a.PushAsync(new PushRequest { Ops = [op] }));
        Assert.Equal("chapter_exists", (await Refused(new() { Op = "create", Entity = "chapter", Id = chapter, WorkId = work })).Error);
        Assert.Equal("work_not_found", (await Refused(new() { Op = "create", Entity = "chapter", Id = Guid.NewGuid(), WorkId = Guid.NewGuid() })).Error);
        // A body of 4.2 million characters is refused with 413 body_too_large.
        var tooLarge = await Refused(new() { Op = "upsert_field", Entity = "chapter", Id = chapter, Field = "body", BodyJson = Body(new string('x', 4_200_000)) });
        Assert.Equal((413, "body_too_large"), (tooLarge.StatusCode, tooLarge.Error));
        // This reorder, sent from b, is refused as a whole with 409 reorder_conflict.
        var reorder = await Assert.ThrowsAsync<FenlelixApiException>(() => b.PushAsync(new PushRequest
            { Ops = [new() { Op = "reorder", Entity = "chapter", WorkId = work, Items = [new(chapter, "i", 0)] }] }));
        Assert.Equal((409, "reorder_conflict"), (reorder.StatusCode, reorder.Error));
        await a.PushAsync(new PushRequest { Ops = [new() { Op = "delete", Entity = "chapter", Id = chapter }] });
        // Once the chapter is deleted, field edits to it fail with chapter_deleted.
        Assert.Equal("chapter_deleted", (await Refused(new() { Op = "upsert_field", Entity = "chapter", Id = chapter, Field = "memo", MemoText = "m" })).Error);
    }

    [Fact]
    public async Task Event_hint_follows_a_push()
    {
        await using var stub = await Stub.StartAsync();
        using var api = await stub.SignInAsync("a@b.c");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var hints = api.EventHintsAsync(cts.Token).GetAsyncEnumerator(cts.Token);
        // The first MoveNextAsync starts before any push. The 300 ms delay lets the event stream
        // connect and register before the seed. Without it the hint could be sent too early, and
        // the test would wait until cts cancels after 20 seconds.
        var next = hints.MoveNextAsync().AsTask();
        await Task.Delay(300);
        await SeedAsync(api);
        Assert.True(await next);
        // The first hint carries sequence 1, the first change of the new account.
        Assert.Equal(1, hints.Current);
    }

    [Fact]
    public async Task Snapshots_create_list_get_and_restore()
    {
        await using var stub = await Stub.StartAsync();
        using var api = await stub.SignInAsync("a@b.c");
        var (_, chapter) = await SeedAsync(api, "처음 글");
        // The snapshot's title, memo and body differ from the chapter's current values, so the
        // restore below shows up as a change.
        var id = await api.CreateSnapshotAsync(new SnapshotCreateRequest
            { ChapterId = chapter, Title = "옛 제목", MemoText = "옛 메모", BodyJson = PlainTextDocument.FromPlainText("옛 글") });
        using (var gz = new MemoryStream())
        {
            // The GZipStream must be disposed before gz.ToArray. Disposing it writes the final
            // gzip block, and ToArray still works on a closed MemoryStream.
            using (var zip = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionMode.Compress))
                zip.Write(Encoding.UTF8.GetBytes(PlainTextDocument.FromPlainText("압축 글")));
            var packed = await api.CreateSnapshotAsync(new SnapshotCreateRequest
                { ChapterId = chapter, Trigger = "auto", BodyGzipBase64 = Convert.ToBase64String(gz.ToArray()) });
            // The server unpacks the gzip body, so reading the snapshot back gives the plain
            // document.
            Assert.Equal("압축 글", PlainTextDocument.ToPlainText((await api.GetSnapshotAsync(packed))!.BodyJson));
        }
        var list = (await api.ListSnapshotsAsync(chapter))!;
        // The first snapshot set no Trigger and is listed as "manual". The packed one was sent as
        // "auto".
        Assert.Equal([id], list.Where(s => s.Trigger == "manual").Select(s => s.Id));
        Assert.Equal(2, list.Count);
        Assert.Equal("옛 메모", (await api.GetSnapshotAsync(id))!.MemoText);

        await api.RestoreSnapshotAsync(id);
        var restored = (await api.GetChapterAsync(chapter))!;
        // Restoring the snapshot puts its title, memo and body back onto the chapter.
        Assert.Equal(("옛 제목", "옛 메모", "옛 글"), (restored.Title, restored.MemoText, PlainTextDocument.ToPlainText(restored.BodyJson)));
    }

    [Fact]
    public async Task Stats_and_images()
    {
        await using var stub = await Stub.StartAsync();
        using var api = await stub.SignInAsync("a@b.c");
        var (work, chapter) = await SeedAsync(api);
        var day = new DateOnly(2026, 12, 14);
        // Both upserts share work, day and device, so the second replaces the first. The row holds
        // 30, not 40.
        await api.UpsertStatAsync(new DailyStatUpsert { WorkId = work, Day = day, CharsWritten = 10, LastBaseline = 100 });
        var row = await api.UpsertStatAsync(new DailyStatUpsert { WorkId = work, Day = day, CharsWritten = 30, LastBaseline = 120 });
        Assert.Equal((api.DeviceId, 30), (row!.DeviceId, row.CharsWritten));
        Assert.Equal(30, (await api.ListStatsAsync(work, day))!.Single().CharsWritten);
        // Stats are filtered by day, so the next day has none.
        Assert.Empty((await api.ListStatsAsync(work, day.AddDays(1)))!);

        var id = Guid.NewGuid();
        var meta = await api.UploadImageAsync(new ImageUploadRequest
            { Id = id, WorkId = work, ChapterId = chapter, FileName = "a.png", ContentType = "image/png", DataBase64 = Convert.ToBase64String([1, 2, 3]) });
        // The metadata reports 3 bytes and the SHA-256 of exactly those bytes.
        Assert.Equal((3, CertPin.Sha256([1, 2, 3])), (meta.ByteLength, meta.Sha256));
        Assert.Equal([1, 2, 3], await api.DownloadImageAsync(id));
        // Bootstrap also lists image metadata.
        Assert.Equal(id, (await api.BootstrapAsync()).Images.Single().Id);
        Assert.Equal(404, (await Assert.ThrowsAsync<FenlelixApiException>(() => api.DownloadImageAsync(Guid.NewGuid()))).StatusCode);
    }

    [Fact]
    public async Task Split_merge_restore_and_purge()
    {
        await using var stub = await Stub.StartAsync();
        using var api = await stub.SignInAsync("a@b.c");
        // The body "앞\n뒤" holds two paragraphs, and the split below separates them.
        var (work, chapter) = await SeedAsync(api, "앞\n뒤");
        var body = (await api.GetChapterAsync(chapter))!.BodyRev;
        var tail = Guid.NewGuid();
        var split = await api.SplitAsync(new SplitRequest
        {
            ChapterId = chapter, NewChapterId = tail, NewTitle = "뒤쪽", BaseBodyRev = body,
            BodyBeforeJson = PlainTextDocument.FromPlainText("앞"), BodyAfterJson = PlainTextDocument.FromPlainText("뒤"),
        });
        Assert.Equal(tail, split.Id);
        // The new chapter is listed directly after the one it was split from.
        Assert.Equal([chapter, tail], (await api.ListChaptersAsync(work))!.Select(c => c.Id));
        // The split changed the kept chapter's body, so the revision read before it is stale and
        // the merge gets 409.
        var stale = await Assert.ThrowsAsync<FenlelixApiException>(() => api.MergeAsync(new MergeRequest { KeepChapterId = chapter, DropChapterId = tail, KeepBodyRev = body }));
        Assert.Equal(409, stale.StatusCode);
        var keep = (await api.GetChapterAsync(chapter))!;
        var drop = (await api.GetChapterAsync(tail))!;
        // Fresh revisions of both chapters are read just above. The merged body joins the two
        // parts with a blank line.
        await api.MergeAsync(new MergeRequest { KeepChapterId = chapter, DropChapterId = tail, KeepBodyRev = keep.BodyRev, DropBodyRev = drop.BodyRev });
        Assert.Equal("앞\n\n뒤", PlainTextDocument.ToPlainText((await api.GetChapterAsync(chapter))!.BodyJson));
        // The dropped chapter goes to the trash. It appears only when trash is included, still in
        // its place after the kept one.
        Assert.Equal([chapter, tail], (await api.ListChaptersAsync(work, trash: true))!.Select(c => c.Id));

        await api.RestoreAsync(new RestoreRequest { Entity = "chapter", Id = tail });
        Assert.Equal(2, (await api.ListChaptersAsync(work))!.Count);
        await api.PushAsync(new PushRequest { Ops = [new() { Op = "delete", Entity = "work", Id = work }] });
        Assert.Empty((await api.ListWorksAsync())!);
        Assert.Single((await api.ListWorksAsync(trash: true))!);
        // A chapter cannot be restored while its work is deleted.
        Assert.Equal("work_deleted", (await Assert.ThrowsAsync<FenlelixApiException>(() =>
            api.RestoreAsync(new RestoreRequest { Entity = "chapter", Id = tail }))).Error);
        // Purging "all" empties the trash. Restoring the purged work then fails with "purged", and
        // the last pulled change is a purge record.
        await api.PurgeAsync(new PurgeRequest { Entity = "all" });
        Assert.Empty((await api.ListWorksAsync(trash: true))!);
        Assert.Equal("purged", (await Assert.ThrowsAsync<FenlelixApiException>(() =>
            api.RestoreAsync(new RestoreRequest { Entity = "work", Id = work }))).Error);
        // A page size of 500 fetches every change in one page, so [^1] is the newest one.
        Assert.Equal("purge", (await api.PullAsync(0, 1, 500)).Changes[^1].Field);
    }

    [Fact]
    public async Task Devices_list_and_revoke()
    {
        await using var stub = await Stub.StartAsync();
        using var a = await stub.SignInAsync("a@b.c");
        using var b = await stub.SignInAsync("a@b.c");
        // Each sign-in registers its own device under the one account. Both lists are sorted
        // because the listing order is not part of the check.
        Assert.Equal(new[] { a.DeviceId, b.DeviceId }.Order(), (await a.ListDevicesAsync())!.Select(d => d.Id).Order());
        await a.RevokeDeviceAsync(b.DeviceId);
        // A revoked device stays in the list, with RevokedAtUtc set.
        Assert.NotNull((await a.ListDevicesAsync())!.Single(d => d.Id == b.DeviceId).RevokedAtUtc);
        var revoked = await Assert.ThrowsAsync<FenlelixApiException>(() => b.PullAsync(0));
        // b's token has not expired, yet every call from the revoked device now fails with 401
        // device_revoked.
        Assert.Equal((401, "device_revoked"), (revoked.StatusCode, revoked.Error));
    }

    [Fact]
    public async Task Ping_is_false_with_no_server()
    {
        // No server listens on loopback port 9 in these tests, so PingAsync must return false
        // rather than throw.
        using var api = new FenlelixApiClient(new Uri("http://127.0.0.1:9/"));
        Assert.False(await api.PingAsync());
    }
}
