namespace Fenlelix.Client.Local;

/// <summary>stats.opf の行。（作品, 日付, 端末）が主キー。</summary>
public sealed record LocalStat(
    Guid WorkId, DateOnly Day, Guid DeviceId, int CharsWritten, int LastBaseline, long Rev);
