// Opens a library folder, writes a little through the Workspace, backs it up and, given a server, syncs it:
//   dotnet run --project example -- <library folder> [<server url> <email> <password>]
using Fenlelix.Client;
using Fenlelix.Client.Local;
using Fenlelix.Contracts;

if (args.Length is not (1 or 4))
{
    Console.WriteLine("usage: dotnet run --project example -- <library folder> [<server url> <email> <password>]");
    return 2;
}

// A stable device id per library folder, kept across runs.
var folder = args[0];
Directory.CreateDirectory(folder);
var idFile = Path.Combine(folder, "device-id");
var deviceId = File.Exists(idFile) ? Guid.Parse(File.ReadAllText(idFile)) : Guid.NewGuid();
File.WriteAllText(idFile, deviceId.ToString());

var store = new LocalStore(folder);
await using var ws = new Workspace(store, deviceId);
var workId = ws.CreateWork($"예시 작품 {DateTime.Now:yyyy-MM-dd HH:mm:ss}", dailyGoal: 500);
var chapterId = store.ListChapters(workId)[0].Id;
ws.TickStats(workId, rebase: false);
ws.SaveBody(chapterId, PlainTextDocument.FromPlainText("첫 문장을 씁니다.\n둘째 줄입니다."), store.LocalVersion(chapterId, "body"));
var progress = ws.TickStats(workId, rebase: false);
Console.WriteLine($"글자 수 {store.WorkCharTotal(workId)}, 오늘 {progress.Today}/{progress.Goal}");
Console.WriteLine(LibraryBackup.Write(store, Path.Combine(folder, LibraryBackup.FilePrefix + $"{DateTime.Now:yyyy-MM-dd}.zip")));

if (args.Length == 4)
{
    var api = new FenlelixApiClient(new Uri(args[1]));
    try
    {
        try
        {
            await api.LoginAsync(new LoginRequest(args[2], args[3], deviceId, Environment.MachineName, "example"));
        }
        catch (FenlelixApiException ex) when (ex.StatusCode == 401)
        {
            // No account for this address yet (a wrong password ends in email_taken below).
            await api.RegisterAsync(new RegisterRequest(args[2], args[3], deviceId, Environment.MachineName, "example"));
        }
    }
    catch (Exception ex) when (ex is HttpRequestException or FenlelixApiException)
    {
        Console.WriteLine($"로그인하지 못했습니다: {ex.Message}");
    }
    ws.Sync.Attach(api, owns: true);
    await ws.Sync.SyncNowAsync();
    Console.WriteLine(ws.Sync.Status);
    foreach (var work in store.ListWorks()) Console.WriteLine($"- {work.Title}");
}
return 0;
