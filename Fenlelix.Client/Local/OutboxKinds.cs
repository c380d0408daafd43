namespace Fenlelix.Client.Local;

/// <summary>outbox 종류 문자열 — 클라우드 sync v1 규약의 op 어휘 (export-contract.md).</summary>
public static class OutboxKinds
{
    /// <summary>
    /// Op names of the sync v1 contract; these exact strings go on the wire.
    /// </summary>
    public const string Create = "create";
    public const string Field = "field";
    public const string Delete = "delete";
    public const string Restore = "restore";
    public const string Purge = "purge";
    public const string Snapshot = "snapshot";
    public const string Stat = "stat";
    public const string Image = "image";
}
