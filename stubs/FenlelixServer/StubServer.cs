// Stand-in for the maker's sync server, which this project can't have: a small working replacement that keeps its
// state in memory and serves exactly the routes FenlelixApiClient calls. Not part of the library.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Fenlelix.Contracts;

namespace Fenlelix.Server;

/// <summary>An error answer: {"error": code, "message": text} with its status.</summary>
public sealed class StubError(int status, string code, string message = "") : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed record Session(Account Account, Guid DeviceId, DateTime ExpiresAtUtc);

public static class StubServer
{
    private static readonly TimeSpan TokenLife = TimeSpan.FromDays(90);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var gate = new object();
        var accounts = new List<Account>();
        var tokens = new Dictionary<string, Session>();
        var pairings = new Dictionary<string, (Account Account, DateTime Expires)>();

        // Runs a call under the one lock; errors become their JSON answer.
        IResult Run(Func<IResult> body)
        {
            lock (gate)
            {
                try { return body(); }
                catch (StubError e) { return Results.Json(new { error = e.Code, message = e.Message }, statusCode: e.Status); }
            }
        }

        Session Auth(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.TryGetValue(header[7..], out var s))
                throw new StubError(401, "unauthorized", "sign in first");
            if (s.ExpiresAtUtc <= DateTime.UtcNow) throw new StubError(401, "token_expired", "the session has expired");
            var device = s.Account.Devices[s.DeviceId];
            if (device.RevokedAtUtc is not null) throw new StubError(401, "device_revoked", "this device was revoked");
            device.LastSeenAtUtc = DateTime.UtcNow;
            return s;
        }

        IResult Authed(HttpContext ctx, Func<Session, object?> body) => Run(() =>
        {
            var result = body(Auth(ctx));
            return result as IResult ?? Results.Json(result, JsonCanon.Wire);
        });

        AuthResponse Issue(Account account, Guid deviceId, string name, string? platform)
        {
            if (!account.Devices.TryGetValue(deviceId, out var device))
                account.Devices[deviceId] = device = new DeviceRow { Id = deviceId };
            device.DisplayName = name;
            device.Platform = platform ?? "";
            device.LastSeenAtUtc = DateTime.UtcNow;
            device.RevokedAtUtc = null;
            return Token(account, deviceId);
        }

        AuthResponse Token(Account account, Guid deviceId)
        {
            var expires = DateTime.UtcNow.Add(TokenLife);
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                sub = account.UserId, dev = deviceId, exp = new DateTimeOffset(expires).ToUnixTimeSeconds(),
            });
            var token = string.Join('.', Base64Url(Encoding.UTF8.GetBytes("""{"alg":"none","typ":"JWT"}""")),
                Base64Url(payload), Base64Url(RandomNumberGenerator.GetBytes(24)));
            tokens[token] = new Session(account, deviceId, expires);
            return new AuthResponse(token, expires, account.UserId, account.Email, deviceId);
        }

        Account SignIn(string email, string password) =>
            accounts.FirstOrDefault(a => a.Email == email.Trim() && a.PasswordHash == Hash(password))
            ?? throw new StubError(401, "invalid_credentials", "wrong email or password");

        app.MapGet("health", () => Results.Ok(new { status = "ok" }));

        app.MapGet("api/auth/signup-status", () => Run(() =>
            Results.Json(new SignupStatusResponse { Allowed = true, HasUsers = accounts.Count > 0 }, JsonCanon.Wire)));

        app.MapPost("api/auth/register", (RegisterRequest r) => Run(() =>
        {
            if (accounts.Any(a => a.Email == r.Email.Trim())) throw new StubError(409, "email_taken", "the email has an account");
            var account = new Account { Email = r.Email.Trim(), PasswordHash = Hash(r.Password) };
            accounts.Add(account);
            return Results.Json(Issue(account, r.DeviceId, r.DeviceName, r.Platform), JsonCanon.Wire);
        }));

        app.MapPost("api/auth/login", (LoginRequest r) => Run(() =>
            Results.Json(Issue(SignIn(r.Email, r.Password), r.DeviceId, r.DeviceName, r.Platform), JsonCanon.Wire)));

        app.MapPost("api/auth/pairing", (HttpContext ctx) => Authed(ctx, s =>
        {
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            var expires = DateTime.UtcNow.AddMinutes(10);
            pairings[code] = (s.Account, expires);
            return new PairingCodeResponse(code, expires);
        }));

        app.MapPost("api/auth/pair", (PairClaimRequest r) => Run(() =>
        {
            if (!pairings.Remove(r.Code, out var p) || p.Expires <= DateTime.UtcNow)
                throw new StubError(400, "invalid_code", "the pairing code is unknown or expired");
            return Results.Json(Issue(p.Account, r.DeviceId, r.DeviceName, r.Platform), JsonCanon.Wire);
        }));

        app.MapPost("api/auth/credentials", (HttpContext ctx, ChangeCredentialsRequest r) => Authed(ctx, s =>
        {
            if (s.Account.PasswordHash != Hash(r.CurrentPassword))
                throw new StubError(403, "invalid_credentials", "the current password is wrong");
            if (accounts.Any(a => a != s.Account && a.Email == r.Email.Trim()))
                throw new StubError(409, "email_taken", "the email has an account");
            s.Account.Email = r.Email.Trim();
            s.Account.PasswordHash = Hash(r.Password);
            return Token(s.Account, s.DeviceId);
        }));

        app.MapPost("api/auth/refresh", (HttpContext ctx) => Authed(ctx, s =>
        {
            tokens.Remove(ctx.Request.Headers.Authorization.ToString()[7..]);
            return Token(s.Account, s.DeviceId);
        }));

        app.MapGet("api/devices", (HttpContext ctx) => Authed(ctx, s => s.Account.Devices.Values.ToList()));

        app.MapPost("api/devices/{id:guid}/revoke", (HttpContext ctx, Guid id) => Authed(ctx, s =>
        {
            if (!s.Account.Devices.TryGetValue(id, out var device)) throw new StubError(404, "device_not_found");
            device.RevokedAtUtc ??= DateTime.UtcNow;
            return Results.Ok();
        }));

        app.MapPost("api/nw/push", (HttpContext ctx, PushRequest r) => Authed(ctx, s =>
            new PushResponse { Results = r.Ops.Select(op => s.Account.Push(s.DeviceId, op)).ToList() }));

        app.MapGet("api/nw/pull", (HttpContext ctx, long since, int? page, int? pageSize) =>
            Authed(ctx, s => s.Account.Pull(s.DeviceId, since, page ?? 1, pageSize ?? 50)));

        app.MapGet("api/nw/bootstrap", (HttpContext ctx) => Authed(ctx, s => s.Account.Bootstrap()));

        app.MapGet("api/nw/events", async (HttpContext ctx) =>
        {
            var hints = Channel.CreateUnbounded<long>();
            Account? account = null;
            var denied = Run(() =>
            {
                account = Auth(ctx).Account;
                account.Listeners.Add(hints.Writer);
                return Results.Empty;
            });
            if (account is null)
            {
                await denied.ExecuteAsync(ctx);
                return;
            }
            try
            {
                ctx.Response.ContentType = "text/event-stream";
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                await foreach (var seq in hints.Reader.ReadAllAsync(ctx.RequestAborted))
                {
                    await ctx.Response.WriteAsync($"data: {seq}\n\n", ctx.RequestAborted);
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                lock (gate) account.Listeners.Remove(hints.Writer);
            }
        });

        app.MapPost("api/nw/restore", (HttpContext ctx, RestoreRequest r) => Authed(ctx, s =>
        {
            s.Account.Restore(r.Entity, r.Id);
            return Results.Ok();
        }));

        app.MapPost("api/nw/purge", (HttpContext ctx, PurgeRequest r) => Authed(ctx, s =>
        {
            s.Account.Purge(r.Entity, r.Id);
            return Results.Ok();
        }));

        app.MapPost("api/nw/split", (HttpContext ctx, SplitRequest r) => Authed(ctx, s => s.Account.Split(s.DeviceId, r)));

        app.MapPost("api/nw/merge", (HttpContext ctx, MergeRequest r) => Authed(ctx, s => s.Account.Merge(s.DeviceId, r)));

        app.MapPost("api/nw/images", (HttpContext ctx, ImageUploadRequest r) => Authed(ctx, s => s.Account.Upload(r)));

        app.MapGet("api/nw/images/{id:guid}", (HttpContext ctx, Guid id) => Authed(ctx, s =>
            s.Account.Images.TryGetValue(id, out var image)
                ? Results.Bytes(image.Data, image.Meta.ContentType)
                : throw new StubError(404, "image_not_found")));

        app.MapGet("api/nw/works", (HttpContext ctx, bool? trash) => Authed(ctx, s =>
            s.Account.Works.Values.Where(w => trash == true || w.DeletedAtUtc is null)
                .Select(w => new WorkListItem(w.Id, w.Title, w.DailyGoalChars, w.UpdatedAtUtc, w.MetaRev, w.DeletedAtUtc,
                    w.TargetChars, w.Kind, w.FolderId)).ToList()));

        app.MapGet("api/nw/works/{id:guid}/chapters", (HttpContext ctx, Guid id, bool? trash) => Authed(ctx, s =>
            s.Account.Chapters.Values.Where(c => c.WorkId == id && (trash == true || c.DeletedAtUtc is null))
                .OrderBy(c => c.SortKey, StringComparer.Ordinal)
                .Select(c => new ChapterListItem(c.Id, c.WorkId, c.Title, c.Status, c.SortKey, c.TitleRev, c.StatusRev, c.SortRev,
                    c.BodyRev, c.MemoRev, CharCounts.Measure(PlainTextDocument.ToPlainText(c.BodyJson)).WithSpaces, c.UpdatedAtUtc,
                    c.GoalChars, c.GoalRev, c.DeletedAtUtc)).ToList()));

        app.MapGet("api/nw/chapters/{id:guid}", (HttpContext ctx, Guid id) => Authed(ctx, s => s.Account.Chapter(id)));

        app.MapGet("api/nw/snapshots", (HttpContext ctx, Guid? chapter, Guid? id) => Authed(ctx, s =>
            id is { } one
                ? s.Account.Snapshots.GetValueOrDefault(one) ?? throw new StubError(404, "snapshot_not_found")
                : s.Account.Snapshots.Values.Where(x => x.ChapterId == chapter).OrderBy(x => x.CreatedAtUtc)
                    .Select(x => new SnapshotListItem
                    {
                        Id = x.Id, ChapterId = x.ChapterId, Trigger = x.Trigger, Field = x.Field, Title = x.Title,
                        CreatedAtUtc = x.CreatedAtUtc, DeviceId = x.DeviceId, Pinned = x.Pinned,
                    }).ToList()));

        app.MapPost("api/nw/snapshots", (HttpContext ctx, SnapshotCreateRequest r) => Authed(ctx, s =>
            new { id = s.Account.CreateSnapshot(s.DeviceId, r) }));

        app.MapPost("api/nw/snapshots/{id:guid}/restore", (HttpContext ctx, Guid id) => Authed(ctx, s =>
        {
            s.Account.RestoreSnapshot(s.DeviceId, id);
            return Results.Ok();
        }));

        app.MapGet("api/nw/stats", (HttpContext ctx, Guid workId, DateOnly? day) => Authed(ctx, s =>
            s.Account.Stats.Where(x => x.WorkId == workId && (day is null || x.Day == day)).ToList()));

        app.MapPost("api/nw/stats", (HttpContext ctx, DailyStatUpsert r) => Authed(ctx, s => s.Account.UpsertStat(s.DeviceId, r)));

        return app;
    }

    private static string Hash(string password) => ContentHash.Sha256("fenlelix-stub\x01" + password);

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
