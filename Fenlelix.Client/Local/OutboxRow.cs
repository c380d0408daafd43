namespace Fenlelix.Client.Local;

/// <summary>outbox.opf の行。ローカル変更を解決したペイロードとして積む。</summary>
public sealed record OutboxRow(
    long Seq, string Kind, string Entity, Guid EntityId, string Field,
    long? BaseRev, string Payload, int Ver, string? Error);
