namespace Fenlelix.Client.Local;

/// <summary>本文を読まない OPF 用の軽い行。</summary>
public sealed record ChapterSummary(
    Guid Id, Guid WorkId, string Title, string Status, string SortKey,
    int CharCount, int Goal, DateTime? DeletedAt, DateTime UpdatedAt);
