using Fenlelix.Client;
using Fenlelix.Client.Local;
using Fenlelix.Server;
using Microsoft.AspNetCore.Builder;

namespace Fenlelix.Tests;

/// <summary>A fresh folder under the temp directory.</summary>
internal static class Temp
{
    public static string Dir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenlelix-" + Guid.NewGuid().ToString("N"))).FullName;

    public static Workspace Workspace(string? folder = null) => new(new LocalStore(folder ?? Dir()), Guid.NewGuid());
}

/// <summary>The stub sync server on 127.0.0.1 with a free port.</summary>
internal sealed class Stub : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Stub(WebApplication app) => _app = app;

    public Uri Url => new(_app.Urls.First() + "/");

    public static async Task<Stub> StartAsync()
    {
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new Stub(app);
    }

    /// <summary>A client signed in to the account of <paramref name="email"/> (registered on first use).</summary>
    public async Task<FenlelixApiClient> SignInAsync(string email, Guid? deviceId = null)
    {
        var api = new FenlelixApiClient(Url);
        var device = deviceId ?? Guid.NewGuid();
        try { await api.LoginAsync(new(email, "pw", device, "test")); }
        catch (FenlelixApiException) { await api.RegisterAsync(new(email, "pw", device, "test")); }
        return api;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
