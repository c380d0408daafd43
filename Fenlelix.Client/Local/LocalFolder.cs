/*
 * Immutable folder record; title and sort placement carry separate revision counters.
 */
namespace Fenlelix.Client.Local;

public sealed record LocalFolder(Guid Id, Guid? ParentId, string Title, long TitleRev,
    string SortKey, long PlaceRev, DateTime? DeletedAt, DateTime UpdatedAt);
