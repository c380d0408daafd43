/*
 * Keeps a local store and a server in step through one background loop. The loop wakes on
 * local-write signals, on server event hints or after a state-dependent wait, then runs a single
 * cycle: token check, bootstrap when the cursor is zero, push of queued outbox rows, paged pull,
 * and a second push. Outbox rows become push ops in Build and are sent in batches capped by count
 * and estimated size. Client-rejected batches are resent op by op to isolate the failing row.
 * Cycles and PauseAsync share the one-permit _cycle semaphore, the API client is swapped under
 * _apiGate, and results reach callers through StatusChanged, RemoteChanged and TokenChanged.
 */
using System.Text.Json;
using Fenlelix.Client.Local;
using Fenlelix.Contracts;

namespace Fenlelix.Client.Sync;

public sealed partial class SyncEngine : IAsyncDisposable
{
    /// <summary>
    /// A batch is flushed as soon as it reaches 100 ops or its estimated size reaches 6,291,456
    /// bytes (6 MiB). The check runs after the op is added, so the last op can carry a batch past
    /// the byte cap.
    /// </summary>
    private const int MaxOpsPerPush = 100;
    private const long MaxBytesPerPush = 6_291_456;

    /// <summary>
    /// Chapter body sent when the stored body JSON is null, empty or whitespace, so Parse always
    /// has valid JSON to read.
    /// </summary>
    private const string Fallback = """{"type":"doc","attrs":{"schema":1},"content":[{"type":"paragraph"}]}""";

    private readonly LocalStore _store;
    private readonly Guid _deviceId;
    /// <summary>
    /// One permit, so at most one sync cycle or one PauseAsync holder runs at a time. SyncNowAsync
    /// and the loop both go through it.
    /// </summary>
    private readonly SemaphoreSlim _cycle = new(1, 1);
    /// <summary>
    /// Starts empty with a maximum of one. Kick releases it to end the loop's timed wait early, and
    /// any extra signals while it is already released are dropped.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Cancelled in DisposeAsync. The loop token and every event-stream token derive from it, so
    /// one cancel stops both.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Guards _api, _ownsApi and _sseCts together, so a client swap and its stream restart happen
    /// as one step.
    /// </summary>
    private readonly object _apiGate = new();
    private FenlelixApiClient? _api;
    /// <summary>
    /// Whether the current client is disposed by this engine when Attach replaces it or when the
    /// engine is disposed.
    /// </summary>
    private bool _ownsApi;
    /// <summary>
    /// Cancels the event-stream loop of the current client. Each Attach cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _sseCts;
    private Task? _loop;
    private SyncState _state;
    private string? _message;
    private DateTime? _lastSync;
    /// <summary>
    /// Consecutive failed cycles. It chooses the Offline backoff in LoopAsync and is reset by a
    /// successful cycle and by Attach.
    /// </summary>
    private int _failures;

    /// <summary>
    /// Also hands the device id to the store, so the store and outgoing push requests use the same
    /// id.
    /// </summary>
    public SyncEngine(LocalStore store, Guid deviceId)
    {
        _store = store;
        _deviceId = deviceId;
        store.DeviceId = deviceId;
    }

    public event Action<SyncStatus>? StatusChanged;

    /// <summary>
    /// Raised at most once per cycle, with everything collected during bootstrap, push and pull,
    /// and only when that set is not empty.
    /// </summary>
    public event Action<RemoteChangeSet>? RemoteChanged;

    /// <summary>
    /// Raised with the new auth response after a proactive refresh or a successful Reauthenticate,
    /// so the caller can persist the token.
    /// </summary>
    public event Action<AuthResponse>? TokenChanged;

    /// <summary>
    /// Used as the idle wait between cycles only while the state is Online. Kicks still wake the
    /// loop sooner.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(20);

    /// Awaited (cancellable) just before downloaded changes are applied locally. Returns false to hold the
    /// whole remote pull for a later cycle — local edits keep uploading meanwhile. The editor uses this gate to
    /// flush its pending text first, so a remote copy cannot overwrite unsaved keystrokes.
    public Func<CancellationToken, Task<bool>>? BeforeRemoteApply { get; set; }

    /// Renews the session after a 401. A returned response replaces the token and re-arms sync
    /// instead of switching to NeedsLogin.
    public Func<FenlelixApiClient, CancellationToken, Task<AuthResponse?>>? Reauthenticate { get; set; }

    /// The client for direct calls. Null until a login path (or Configure) attaches one.
    public FenlelixApiClient? Api
    {
        // Reads under the lock so callers get the latest attached client. A caller keeps that
        // snapshot even if Attach replaces it afterwards.
        get { lock (_apiGate) return _api; }
    }
    /// <summary>
    /// Built fresh on each read, asking the store for the outbox count and the error count. Each
    /// read is therefore a store query, not a cached value.
    /// </summary>
    public SyncStatus Status => new(_state, _store.OutboxCount(), _store.OutboxErrors().Count, _lastSync, _message);

    public void Start()
    {
        // The ??= makes later Start calls no-ops once a loop task exists.
        _loop ??= Task.Run(() => LoopAsync(_life.Token));
    }

    /// Sets (or clears) the connection from the saved state. No base URI = local only; no token = NeedsLogin.
    public void Configure(Uri? baseUri, string? token)
    {
        // A client is created only when both a base URI and a non-empty token exist. Example: a
        // base URI with an empty token leaves api null, and the state becomes NeedsLogin.
        FenlelixApiClient? api = null;
        if (baseUri is not null && !string.IsNullOrEmpty(token))
        {
            api = new FenlelixApiClient(baseUri);
            api.SetDevice(_deviceId);
            api.SetToken(token);
        }

        // Always attaches, even with null, so a previously owned client and its stream are torn
        // down. Streaming is requested only for a real client.
        Attach(api, true, api is not null);
        if (api is null) SetState(baseUri is null ? SyncState.LocalOnly : SyncState.NeedsLogin, null);
    }

    /// Connects an API client. With `owns` the engine disposes it when it is replaced; with `streaming` the
    /// server event stream is opened, which only wakes the sync loop.
    public void Attach(FenlelixApiClient? api, bool owns = false, bool streaming = false)
    {
        // Inside the lock, the old stream is cancelled and its source disposed, and an owned old
        // client is disposed before the new one is stored. The stream token and api are captured
        // in locals, so the background stream loop does not read fields that a later Attach
        // replaces.
        CancellationToken streamToken;
        lock (_apiGate)
        {
            _sseCts?.Cancel();
            _sseCts?.Dispose();
            _sseCts = null;
            if (_ownsApi) _api?.Dispose();
            _api = api;
            _ownsApi = owns;
            _failures = 0;
            if (api is not null && streaming)
            {
                // Linked to _life, so disposing the engine also ends this stream without a
                // separate cancel.
                _sseCts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
                streamToken = _sseCts.Token;
                _ = Task.Run(() => SseLoopAsync(api, streamToken));
            }
        }

        // State change and Kick happen outside the lock. SetState raises StatusChanged, and
        // keeping it there means handler code never runs while _apiGate is held.
        if (api is not null)
        {
            SetState(SyncState.Syncing, null);
            Kick();
        }
    }

    /// "It changed" signal (called after every local write). Repeated signals collapse into one.
    public void Kick()
    {
        try
        {
            // The count check collapses repeated signals into one pending wake. A race between the
            // check and Release can still hit the maximum of one, so SemaphoreFullException is
            // swallowed. Kick therefore never throws to the code that just wrote locally.
            if (_wake.CurrentCount == 0) _wake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// Holds off sync cycles until the returned handle is disposed.
    public async Task<IDisposable> PauseAsync(CancellationToken ct = default)
    {
        // Takes the same permit as RunCycleAsync. A running cycle finishes first, and no new cycle
        // starts until the returned Releaser gives the permit back.
        await _cycle.WaitAsync(ct);
        return new Releaser(_cycle);
    }

    /// Runs one sync cycle now.
    public Task<bool> SyncNowAsync(CancellationToken ct = default) => RunCycleAsync(ct);

    public async ValueTask DisposeAsync()
    {
        // Cancelling _life first stops the loop's wait or cycle and the linked stream. The loop is
        // awaited before the client is disposed, so no cycle is still using it.
        _life.Cancel();
        _sseCts?.Cancel();
        if (_loop is not null)
        {
            try { await _loop; }
            catch (OperationCanceledException) { }
        }

        lock (_apiGate)
        {
            if (_ownsApi) _api?.Dispose();
            _api = null;
        }

        // _life is disposed last because the loop and the linked stream source depend on its token
        // until they have stopped.
        _life.Dispose();
    }

    /// <summary>
    /// Returns the permit taken by PauseAsync.
    /// </summary>
    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Interlocked.Exchange makes Dispose idempotent. A second call sees 1 and does
            // nothing, so the semaphore is never released twice for one pause.
            if (Interlocked.Exchange(ref _done, 1) == 0) gate.Release();
        }
    }

    // --- Sync loop -----------------------------------------------------------------

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Offline backs off by failure count: 0 gives 1 s, 1 gives 3 s, 2 gives 8 s, 3 gives
            // 15 s, and 4 or more give 30 s. Online waits PollInterval. Syncing, LocalOnly and
            // NeedsLogin wait 5 minutes unless kicked. Example: after two failed cycles _failures
            // is 2, so the next retry comes after 8 s.
            var wait = _state switch
            {
                SyncState.Offline => _failures switch
                {
                    0 => TimeSpan.FromSeconds(1),
                    1 => TimeSpan.FromSeconds(3),
                    2 => TimeSpan.FromSeconds(8),
                    3 => TimeSpan.FromSeconds(15),
                    _ => TimeSpan.FromSeconds(30)
                },
                SyncState.Online => PollInterval,
                _ => TimeSpan.FromMinutes(5)
            };

            try
            {
                // The boolean result is ignored, so both a timeout and a Kick lead to a cycle
                // attempt.
                await _wake.WaitAsync(wait, ct);
                // Debounce — multiple keystrokes are merged into one push/cycle.
                await Task.Delay(300, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // With no client, or while a login is needed, the loop keeps waiting without
            // contacting the server. A later Attach re-arms it through SetState and Kick.
            if (Api is null || _state == SyncState.NeedsLogin) continue;
            await RunCycleAsync(ct);
        }
    }

    /// SSE hints only wake the loop; the actual changes come from the pull after the local cursor.
    /// A broken stream or session error reconnects after a short delay.
    private async Task SseLoopAsync(FenlelixApiClient api, CancellationToken ct)
    {
        // Each hint is a server sequence number. Only a hint newer than the local cursor wakes the
        // loop, and the pull then fetches the actual changes.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await foreach (var hint in api.EventHintsAsync(ct))
                {
                    if (hint > _store.Cursor) Kick();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of this stream's own token ends the loop. Any other
                // exception, including a cancellation from inside the call, falls to the catch-all
                // and reconnects.
                break;
            }
            catch
            {
                // Network or auth failure: reconnect shortly — Offline/NeedsLogin is handled in LoopAsync.
            }

            try
            {
                // Reconnects after 3 s while Online and after 15 s in any other state, so a
                // failing server is not hammered.
                await Task.Delay(
                    TimeSpan.FromSeconds(_state == SyncState.Online ? 3 : 15), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// Returns false when the cycle fails or needs a login (the status is already recorded).
    private async Task<bool> RunCycleAsync(CancellationToken ct)
    {
        // The wait is outside the try, so a cancelled wait never reaches the finally and never
        // releases a permit it did not take.
        await _cycle.WaitAsync(ct);
        var changes = new RemoteChangeSet();
        try
        {
            var api = Api;
            if (api is null) return false;
            // Shows Syncing only when not already Online, and keeps the previous message so an
            // error text stays visible until the cycle ends.
            if (_state != SyncState.Online) SetState(SyncState.Syncing, _message);
            await RefreshTokenIfNeededAsync(api, ct);
            // The gate is asked once per cycle, before any push. If it returns false the pull is
            // skipped and the cursor stays put, so the next cycle pulls the same range again.
            var applyRemote = BeforeRemoteApply is null || await BeforeRemoteApply(ct);
            // A zero cursor means this store has never pulled. Bootstrap fills it and flags a full
            // refresh, and it runs even when the remote pull is held.
            if (_store.Cursor == 0)
            {
                var bootstrap = await api.BootstrapAsync(ct);
                _store.ApplyBootstrap(bootstrap, _deviceId);
                changes.FullRefresh = true;
            }

            // The order is push, pull, push: local edits reach the server before remote changes
            // are applied, and rows left or added by the pull go out in the same cycle.
            await PushAsync(api, changes, ct);
            if (applyRemote) await PullAsync(api, changes, ct);
            // Rows still queued after the pull are pushed again in the same cycle.
            if (_store.OutboxCount() > 0) await PushAsync(api, changes, ct);

            _failures = 0;
            _lastSync = DateTime.UtcNow;
            SetState(SyncState.Online, null);
            return true;
        }
        catch (FenlelixApiException ex) when (ex.StatusCode == 401)
        {
            // A renewed session returns false but kicks the loop, so a fresh cycle starts with the
            // new token right after this one releases the permit.
            if (await TryReauthAsync(ct))
            {
                // Renewed → run the next cycle right away.
                Kick();
                return false;
            }

            // device_revoked picks a message asking to log in again because this device was
            // removed. Any other 401 picks the expired-login message.
            SetState(SyncState.NeedsLogin, ex.Error == "device_revoked"
                ? "이 기기는 계정에서 해제되었습니다. 다시 로그인해 주세요."
                : "로그인이 만료되었습니다. 다시 로그인해 주세요.");
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation leaves the state as it was, which may still be Syncing, and counts as
            // no failure.
            return false;
        }
        catch (Exception ex)
        {
            // Any other error counts a failure for the backoff. API errors show their status code
            // in the message, while network errors clear it.
            _failures++;
            SetState(SyncState.Offline, ex is FenlelixApiException api ? $"서버 오류 {api.StatusCode}" : null);
            return false;
        }
        finally
        {
            // The permit is released before RemoteChanged and Publish run, so their handlers can
            // call SyncNowAsync or PauseAsync without waiting on this cycle.
            _cycle.Release();
            if (!changes.IsEmpty) RemoteChanged?.Invoke(changes);
            Publish();
        }
    }

    private async Task RefreshTokenIfNeededAsync(FenlelixApiClient api, CancellationToken ct)
    {
        // Example: a token expiring in 10 days is refreshed through RefreshAsync and TokenChanged
        // is raised. A token expiring in 30 seconds throws a local 401 with token_expired, which
        // RunCycleAsync sends to TryReauthAsync.
        var expires = FenlelixApiClient.TokenExpiry(api.Token);
        // Tokens without expiry or with more than 30 days left are kept. A token within a minute of expiry
        // takes the 401 path; otherwise it is refreshed.
        if (expires is null || expires.Value - DateTime.UtcNow > TimeSpan.FromDays(30)) return;
        if (expires.Value <= DateTime.UtcNow.AddMinutes(1))
            throw new FenlelixApiException(401, """{"error":"token_expired"}""");
        var refreshed = await api.RefreshAsync(ct);
        TokenChanged?.Invoke(refreshed);
    }

    private async Task<bool> TryReauthAsync(CancellationToken ct)
    {
        // Works on the current client snapshot. On success the new token is set on that same
        // client, so later cycles use it.
        var api = Api;
        if (api is null || Reauthenticate is null) return false;
        try
        {
            var fresh = await Reauthenticate(api, ct);
            if (fresh is null) return false;
            api.SetToken(fresh.Token);
            TokenChanged?.Invoke(fresh);
            return true;
        }
        catch
        {
            // Any exception from Reauthenticate is treated as "not renewed".
            return false; // login failed (offline, account/password changed) — falls back to NeedsLogin
        }
    }
    /// <summary>
    /// Pairs an outbox row with its push op and an estimated size in bytes. Estimates use a fixed
    /// overhead plus two bytes per character of text.
    /// </summary>
    private sealed record Built(OutboxRow Row, PushOp Op, long Size);

    /// <summary>
    /// Runs up to 50 rounds, each reading up to 500 outbox rows. Create, field and delete rows are
    /// batched. Any other row kind first flushes the batch so the server sees ops in outbox order,
    /// then is sent alone. Example: 250 small field rows go out as batches of 100, 100 and 50.
    /// </summary>
    private async Task PushAsync(FenlelixApiClient api, RemoteChangeSet changes, CancellationToken ct)
    {
        for (var round = 0; round < 50; round++)
        {
            var outbox = _store.ListOutbox(500, false);
            if (outbox.Count == 0) return;
            // Entities whose create already failed. Their own rows, and images of a blocked work,
            // are skipped so dependent changes are not sent before their parent exists.
            var blocked = _store.OutboxErrors().Where(o => o.Kind == "create").Select(o => o.EntityId).ToHashSet();
            var batch = new List<Built>();
            long bytes = 0;
            var sentSomething = false;

            foreach (var row in outbox)
            {
                if (blocked.Contains(row.EntityId)) continue;
                if (row.Kind == "image")
                {
                    var image = _store.GetImage(row.EntityId);
                    if (image is not null && blocked.Contains(image.WorkId)) continue;
                }

                if (row.Kind is "create" or "field" or "delete")
                {
                    // Build can add the current entity to blocked, so later rows in this round for
                    // that entity or its children are held too.
                    var built = Build(row, blocked);
                    if (built is null) continue;
                    if (built.Op.Op == "noop")
                    {
                        // Nothing to send — completed without a network call.
                        _store.CompleteOp(row.Seq);
                        sentSomething = true;
                        continue;
                    }

                    batch.Add(built);
                    bytes += built.Size;
                    if (batch.Count >= MaxOpsPerPush || bytes >= MaxBytesPerPush)
                    {
                        await SendAsync(api, batch, blocked, changes, ct);
                        batch = [];
                        bytes = 0;
                        sentSomething = true;
                    }
                }
                else
                {
                    if (batch.Count > 0)
                    {
                        await SendAsync(api, batch, blocked, changes, ct);
                        batch = [];
                        bytes = 0;
                    }

                    await SendOtherAsync(api, row, changes, ct);
                    sentSomething = true;
                }
            }

            if (batch.Count > 0)
            {
                await SendAsync(api, batch, blocked, changes, ct);
                sentSomething = true;
            }

            // A round that sent and completed nothing means every remaining row is held. Stopping
            // here prevents spinning through 50 identical rounds.
            if (!sentSomething) return;
        }
    }

    /// Builds the push op for an outbox row from the current local state. A "noop" op completes the row without
    /// sending; null leaves the row queued.
    private Built? Build(OutboxRow row, HashSet<Guid> blocked)
    {
        // Build reads the current local entity, not a value stored on the row, so several edits of
        // one field send the latest value.
        var noop = new Built(row, new PushOp { Op = "noop" }, 0);

        if (row.Entity == "folder") return BuildFolder(row, blocked, noop);

        if (row.Entity == "image")
        {
            if (row.Kind != "delete") return noop; // Image uploads and meta changes go through their own endpoint.
            return new Built(row, new PushOp { Op = "delete", Entity = "image", Id = row.EntityId }, 64);
        }

        if (row.Entity == "work")
        {
            var work = _store.GetWork(row.EntityId);
            // When the work no longer exists locally, a delete row still sends a delete by id. Any
            // other row completes as a noop.
            if (work is null)
                return row.Kind == "delete"
                    ? new Built(row, new PushOp { Op = "delete", Entity = "work", Id = row.EntityId }, 64)
                    : noop;
            switch (row.Kind)
            {
                case "create":
                {
                    // A trashed work, or one inside a folder whose create failed, stays queued.
                    if (work.DeletedAt is not null || work.FolderId is { } folderId && blocked.Contains(folderId))
                    {
                        blocked.Add(work.Id);
                        return null;
                    }

                    return new Built(row, new PushOp
                    {
                        Op = "create", Entity = "work", Id = work.Id, Title = work.Title,
                        DailyGoalChars = work.DailyGoal, TargetChars = work.Target, Kind = work.Kind,
                        FolderId = work.FolderId, SortKey = work.SortKey,
                        MemoText = work.Memo,
                        CreatedAtUtc = _store.WorkCreatedAt(work.Id)
                    }, 256 + (work.Title.Length + work.Memo.Length) * 2);
                }
                // Work field rows map to three ops: place sends folder and sort key, memo sends
                // the memo, and every other field name sends the whole meta set.
                case "field" when row.Field == "place":
                    // Folder and sort position of the work.
                    return new Built(row,
                        new PushOp
                        {
                            Op = "upsert_field", Entity = "work", Id = work.Id, Field = "place",
                            BaseRev = row.BaseRev ?? 0,
                            FolderId = work.FolderId, SortKey = work.SortKey
                        }, 256);
                case "field" when row.Field != "memo":
                    // Title, goals and kind of the work.
                    return new Built(row,
                        new PushOp
                        {
                            Op = "upsert_field", Entity = "work", Id = work.Id, Field = "meta",
                            BaseRev = row.BaseRev ?? 0,
                            Title = work.Title, DailyGoalChars = work.DailyGoal, TargetChars = work.Target,
                            Kind = work.Kind
                        }, 256 + work.Title.Length * 2);
                case "field":
                    return new Built(row,
                        new PushOp
                        {
                            Op = "upsert_field", Entity = "work", Id = work.Id, Field = "memo",
                            BaseRev = row.BaseRev ?? 0, MemoText = work.Memo
                        }, 256 + work.Memo.Length * 2);
                // Any row kind other than create or field on an existing work sends a delete.
                default: return new Built(row, new PushOp { Op = "delete", Entity = "work", Id = work.Id }, 64);
            }
        }

        var ch = _store.GetChapter(row.EntityId);
        if (ch is null)
            return row.Kind == "delete"
                ? new Built(row, new PushOp { Op = "delete", Entity = "chapter", Id = row.EntityId }, 64)
                : noop;

        PushOp? op;
        switch (row.Kind)
        {
            case "create":
            {
                // A trashed chapter, or one whose work create failed, stays queued.
                if (ch.DeletedAt is not null || blocked.Contains(ch.WorkId))
                {
                    blocked.Add(ch.Id);
                    return null;
                }

                // Example size: a 1,000-character body JSON and a 100-character memo give 512 +
                // 1,100 × 2 = 2,712 bytes.
                return new Built(row, new PushOp
                {
                    Op = "create", Entity = "chapter", Id = ch.Id, WorkId = ch.WorkId,
                    Title = ch.Title, Status = ch.Status, SortKey = ch.SortKey,
                    BodyJson = Parse(ch.BodyJson), MemoText = ch.Memo, GoalChars = ch.Goal,
                    CreatedAtUtc = _store.ChapterCreatedAt(ch.Id)
                }, 512 + (ch.BodyJson.Length + ch.Memo.Length) * 2);
            }
            // A sort change is sent as a one-item reorder for the chapter's work, carrying the
            // row's base revision.
            case "field" when row.Field == "sort":
                op = new PushOp
                {
                    Op = "reorder", Entity = "chapter", WorkId = ch.WorkId,
                    Items = [new ReorderItem(ch.Id, ch.SortKey, row.BaseRev ?? 0)]
                };
                break;
            case "field" when row.Field == "body":
                op = Field(ch, "body", row.BaseRev ?? 0, o => o.BodyJson = Parse(ch.BodyJson));
                break;
            case "field" when row.Field == "memo":
                op = new PushOp
                {
                    Op = "upsert_field", Entity = "chapter", Id = ch.Id, Field = "memo", BaseRev = row.BaseRev ?? 0,
                    MemoText = ch.Memo
                };
                break;
            case "field" when row.Field == "title":
                op = Field(ch, "title", row.BaseRev ?? 0, o => o.Title = ch.Title);
                break;
            case "field" when row.Field == "status":
                op = Field(ch, "status", row.BaseRev ?? 0, o => o.Status = ch.Status);
                break;
            case "field" when row.Field == "goal":
                op = Field(ch, "goal", row.BaseRev ?? 0, o => o.GoalChars = ch.Goal);
                break;
            // An unrecognised chapter field yields no op, and the row completes as a noop below.
            case "field":
                op = null;
                break;
            default:
                return new Built(row, new PushOp { Op = "delete", Entity = "chapter", Id = ch.Id }, 64);
        }

        if (op is null) return noop;
        // Only body and memo add text size. Example: a body field with a 3,000-character body
        // gives 256 + 6,000 = 6,256.
        var size = row.Field switch
        {
            "body" => ch.BodyJson.Length * 2,
            "memo" => ch.Memo.Length * 2,
            _ => 0
        };
        return new Built(row, op, 256 + size);
    }

    /// Folder rows: create, field update (title/parent/sort sent together) or delete.
    private Built? BuildFolder(OutboxRow row, HashSet<Guid> blocked, Built noop)
    {
        var folder = _store.GetFolder(row.EntityId);
        if (folder is null)
            return row.Kind == "delete"
                ? new Built(row, new PushOp { Op = "delete", Entity = "folder", Id = row.EntityId }, 64)
                : noop;
        // Any field row sends title, parent and sort key together, labelled with the row's field
        // name.
        if (row.Kind == "field")
            return new Built(row, new PushOp
            {
                Op = "upsert_field", Entity = "folder", Id = folder.Id, Field = row.Field,
                BaseRev = row.BaseRev ?? 0, Title = folder.Title, ParentId = folder.ParentId, SortKey = folder.SortKey
            }, 256);
        if (row.Kind != "create")
            return new Built(row, new PushOp { Op = "delete", Entity = "folder", Id = folder.Id }, 64);
        // A create is held while the folder is trashed or its parent's create is blocked. Holding
        // it adds the folder to blocked, so its own children are held as well.
        if (folder.DeletedAt is not null || folder is { ParentId: not null } child && blocked.Contains(child.ParentId.Value))
        {
            blocked.Add(folder.Id); // A trashed folder, or one whose parent create failed, stays queued.
            return null;
        }

        return new Built(row, new PushOp
            { Op = "create", Entity = "folder", Id = folder.Id, ParentId = folder.ParentId, Title = folder.Title, SortKey = folder.SortKey }, 256);
    }

    /// <summary>
    /// Builds the shared upsert_field shape for a chapter, and fill sets the single value that
    /// field carries.
    /// </summary>
    private static PushOp Field(LocalChapter ch, string field, long baseRev, Action<PushOp> fill)
    {
        var op = new PushOp { Op = "upsert_field", Entity = "chapter", Id = ch.Id, Field = field, BaseRev = baseRev };
        fill(op);
        return op;
    }

    private static JsonElement Parse(string json)
    {
        // Clone copies the root element out before the using disposes the JsonDocument. The
        // returned element therefore outlives the document.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? Fallback : json);
        return doc.RootElement.Clone();
    }

    private static readonly string[] AllFields = ["title", "status", "sort", "body", "memo", "goal"];

    private async Task SendAsync(FenlelixApiClient api, List<Built> batch, HashSet<Guid> blocked,
        RemoteChangeSet changes, CancellationToken ct)
    {
        try
        {
            // Results are matched to ops by index. The loop stops at the shorter list, so any op
            // without a result leaves its row queued.
            var response = await api.PushAsync(new PushRequest { DeviceId = _deviceId, Ops = batch.Select(b => b.Op).ToList() }, ct);
            for (var i = 0; i < batch.Count && i < response.Results.Count; i++) Complete(batch[i], response.Results[i], changes);
        }
        catch (FenlelixApiException ex) when (ex.IsClientError && ex.StatusCode is not 401)
        {
            // Only client errors other than 401 are handled here. A 401 or a server error
            // propagates to RunCycleAsync and fails the whole cycle. A rejected multi-op batch is
            // split and each op is resent alone, so one bad op does not hold back the rest.
            if (batch.Count == 1) await RejectedAsync(api, batch[0], ex, blocked, changes, ct);
            else
                foreach (var item in batch)
                {
                    // Resend one by one to find the rejected op; creates already blocked are skipped.
                    if (item.Row.Kind == "create" && blocked.Contains(item.Row.EntityId))
                        continue;
                    await SendAsync(api, [item], blocked, changes, ct);
                }
        }
    }

    private void Complete(Built built, PushOpResult result, RemoteChangeSet changes)
    {
        var row = built.Row;
        switch (row.Kind)
        {
            case "create":
                // Create and field completions pass the row's version to the store. A field also
                // passes the server revision.
                _store.CompleteCreate(row, row.Ver, result);
                break;
            case "field":
                _store.CompleteField(row, row.Ver, result.Rev);
                // A conflict on body, memo or title means this device's text overwrote another
                // device's edit, which is reported as an Overwrote notice.
                if (result.Conflict && row.Field is "body" or "memo" or "title")
                    changes.Notices.Add(new SyncNotice(SyncNoticeKind.Overwrote, row.EntityId, row.Field,
                        "다른 기기에서 고친 내용을 이쪽 글로 덮었습니다. 덮인 글은 히스토리에 있습니다."));
                break;
            default:
                _store.CompleteOp(row.Seq);
                break;
        }
    }

    private async Task RejectedAsync(FenlelixApiClient api, Built built, FenlelixApiException ex,
        HashSet<Guid> blocked, RemoteChangeSet changes, CancellationToken ct)
    {
        var row = built.Row;
        var code = ex.Error;
        // A field edit for an item deleted or missing on the server tombstones it locally without
        // purging and drops the row. It also forces a full refresh and reports a notice, naming
        // the entity only when it is a chapter.
        if (row.Kind == "field" && code is "chapter_deleted" or "work_deleted" or "chapter_not_found" or "work_not_found"
                or "folder_deleted" or "folder_not_found")
        {
            _store.ApplyTombstone(row.Entity, row.EntityId, false);
            _store.CompleteOp(row.Seq);
            changes.FullRefresh = true;
            changes.Notices.Add(new SyncNotice(SyncNoticeKind.Rejected,
                row.Entity == "chapter" ? row.EntityId : null, row.Field,
                "다른 기기에서 지운 장이라 저장하지 못했습니다. 쓰던 내용은 히스토리에 있습니다."));
        }
        else if (row.Kind == "field" && row.Field == "sort" && code == "reorder_conflict")
        {
            // The reorder row is dropped, the server's order for the work is refetched, and the
            // work id goes into ChapterLists so the UI reloads that list. Guid.Empty is used if
            // the op had no work id.
            _store.CompleteOp(row.Seq);
            var workId = built.Op.WorkId; // Refetch the server's order and apply it directly.
            if (workId is not null) await RefetchOrderAsync(api, workId.Value, ct);
            changes.ChapterLists.Add(workId ?? Guid.Empty);
            changes.Notices.Add(new SyncNotice(SyncNoticeKind.Rejected, null, null,
                "다른 기기에서 장 순서를 바꿔 그 순서를 따랐습니다. 필요하면 다시 정렬해 주세요."));
        }
        else if (row.Kind == "create" && code == "chapter_exists")
        {
            // An earlier create already reached the server: adopt the server's chapter.
            var server = await api.GetChapterAsync(row.EntityId, ct);
            _store.AdoptServerChapter(row, server);
        }
        else if (row.Kind == "create" && code == "work_exists" &&
                 (await api.ListWorksAsync(true, ct)).FirstOrDefault(w => w.Id == row.EntityId) is { } server)
        {
            // An earlier create already reached the server: adopt the server's work revision.
            _store.AdoptServerWork(row, server.MetaRev);
        }
        else if (row.Kind == "delete" && ex.StatusCode == 404)
        {
            // The server no longer has the item — nothing left to delete.
            _store.CompleteOp(row.Seq);
        }
        else
        {
            // The row is marked failed with the error code, or the status code when there is none.
            // A failed create is blocked for the rest of this push and reappears in OutboxErrors
            // for later rounds.
            _store.FailOp(row.Seq, string.IsNullOrEmpty(code) ? ex.StatusCode.ToString() : code);
            if (row.Kind == "create") blocked.Add(row.EntityId);
            changes.Notices.Add(new SyncNotice(SyncNoticeKind.Rejected,
                row.Entity == "chapter" ? row.EntityId : null, row.Field,
                code switch
                {
                    "body_too_large" => "장 본문이 너무 커서(4MB) 서버에 올리지 못했습니다. 장을 나눠 주세요.",
                    "work_deleted" or "work_not_found" => "작품이 다른 기기에서 휴지통으로 가서 새 장을 올리지 못했습니다.",
                    _ => $"서버가 변경 하나를 거절했습니다 ({(string.IsNullOrEmpty(code) ? ex.StatusCode.ToString() : code)})."
                }));
        }
    }

    private async Task RefetchOrderAsync(FenlelixApiClient api, Guid workId, CancellationToken ct)
    {
        // Each live chapter's server sort key is written as a sort field with its sort revision.
        foreach (var c in await api.ListChaptersAsync(workId, trash: false, ct))
        {
            var fields = JsonSerializer.SerializeToElement(new { sortKey = c.SortKey }, JsonCanon.Wire);
            _store.ApplyRemoteChapterField(c.Id, "sort", fields, c.SortRev, c.DeletedAtUtc);
        }
    }

    private async Task SendOtherAsync(FenlelixApiClient api, OutboxRow row, RemoteChangeSet changes, CancellationToken ct)
    {
        try
        {
            switch (row.Kind)
            {
                case "restore":
                    await api.RestoreAsync(new RestoreRequest { Entity = row.Entity, Id = row.EntityId }, ct);
                    _store.CompleteOp(row.Seq);
                    break;
                case "purge":
                    await api.PurgeAsync(new PurgeRequest
                        { Entity = row.Entity, Id = row.Entity == "all" ? null : row.EntityId }, ct);
                    _store.CompleteOp(row.Seq);
                    break;
                case "snapshot":
                {
                    var request = row.Payload is null
                        ? null
                        : JsonSerializer.Deserialize<SnapshotCreateRequest>(row.Payload, JsonCanon.Wire);
                    if (request is not null) await api.CreateSnapshotAsync(request, ct);
                    _store.CompleteOp(row.Seq); // A missing payload is dropped rather than left as a dead row.
                    break;
                }
                case "image":
                {
                    // The file is uploaded with its current metadata; a missing local file completes the row.
                    var image = _store.GetImage(row.EntityId);
                    // A missing image record or local file completes the row, so it is not
                    // retried. Otherwise the whole file is read and sent as base64 in one request.
                    if (image is null || image.LocalPath is null || !File.Exists(image.LocalPath))
                    {
                        _store.CompleteOp(row.Seq);
                        break;
                    }

                    var remote = await api.UploadImageAsync(new ImageUploadRequest
                    {
                        Id = image.Id, WorkId = image.WorkId, ChapterId = image.ChapterId,
                        FileName = image.FileName, ContentType = image.ContentType,
                        DataBase64 = Convert.ToBase64String(await File.ReadAllBytesAsync(image.LocalPath, ct)),
                        SortKey = image.SortKey, CreatedAtUtc = image.CreatedAt
                    }, ct);
                    _store.CompleteImageUpload(row, remote);
                    break;
                }
                case "stat":
                {
                    // For stat rows, the field holds the day as yyyy-MM-dd and the entity id is
                    // the work id.
                    var day = DateOnly.ParseExact(row.Field, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    var stat = _store.GetStat(row.EntityId, day, _deviceId);
                    if (stat is null)
                    {
                        _store.CompleteOp(row.Seq);
                        break;
                    }

                    var remote = await api.UpsertStatAsync(new DailyStatUpsert
                        { WorkId = stat.WorkId, Day = stat.Day, CharsWritten = stat.CharsWritten, LastBaseline = stat.LastBaseline }, ct);
                    _store.CompleteStat(row, row.Ver, remote.Rev, _deviceId);
                    break;
                }
                default:
                    _store.CompleteOp(row.Seq);
                    break;
            }
        }
        catch (FenlelixApiException ex) when (ex.IsClientError && ex.StatusCode is not 401)
        {
            var code = ex.Error;
            if (row.Kind == "restore" && code == "purged")
            {
                // Already purged on the server: mark it purged locally.
                _store.ApplyTombstone(row.Entity, row.EntityId, true);
                changes.FullRefresh = true;
                changes.Notices.Add(new SyncNotice(SyncNoticeKind.Rejected, null, null,
                    "이미 영구 삭제된 항목이라 되살리지 못했습니다."));
            }
            else if (row.Kind == "restore" && code == "work_deleted")
            {
                // The chapter's work is in the trash, so the chapter alone cannot be restored.
                _store.ApplyTombstone("chapter", row.EntityId, false);
                changes.FullRefresh = true;
                changes.Notices.Add(new SyncNotice(SyncNoticeKind.Rejected, row.EntityId, null,
                    "작품이 휴지통에 있어 장만 되살릴 수 없습니다."));
            }

            // Every handled client error completes the row, so rejected restore, purge, snapshot,
            // image and stat rows are never retried.
            _store.CompleteOp(row.Seq);
        }
    }

    // --- pull ----------------------------------------------------------------

    private async Task PullAsync(FenlelixApiClient api, RemoteChangeSet changes, CancellationToken ct)
    {
        // Pages of up to 200 changes are read starting from the stored cursor, bounded by 10,000
        // pages.
        var since = _store.Cursor;
        for (var guard = 0; guard < 10000; guard++)
        {
            var page = await api.PullAsync(since, 1, 200, ct);
            foreach (var c in page.Changes) await ApplyAsync(api, c, changes, ct);
            // The next cursor is NextSince when positive, else the last change's sequence, else
            // unchanged. Example: since 500 with NextSince 0 and last seq 640 gives 640.
            var next = page.NextSince > 0 ? page.NextSince : page.Changes.Count > 0 ? page.Changes[^1].Seq : since;
            // The cursor is stored after each page's changes are applied and only when it moves
            // forward, so an interrupted pull resumes after the last finished page.
            if (next > since)
            {
                since = next;
                _store.Cursor = since; // Advance per page.
            }

            if (!page.HasMore) break;
        }
    }

    private void SetState(SyncState state, string? message)
    {
        _state = state;
        _message = message;
        Publish();
    }

    private void Publish()
    {
        // An ObjectDisposedException while building the status or inside a handler is swallowed.
        // Other exceptions propagate to the caller.
        try { StatusChanged?.Invoke(Status); }
        catch (ObjectDisposedException) { }
    }
}
