/*
 * Immutable image metadata linked to a work and optional chapter, with hash and local path.
 */
namespace Fenlelix.Client.Local;

public sealed record LocalImage(Guid Id, Guid WorkId, Guid? ChapterId, string FileName,
    string ContentType, int ByteLength, string Sha256, string SortKey,
    long Rev, DateTime? DeletedAt, DateTime CreatedAt, string LocalPath);
