using Fenlelix.Contracts;

namespace Fenlelix.Client.Local;

/// <summary>적용 한 건의 결과.</summary>
public enum ApplyOutcome
{
    /// <summary>
    /// One result per applied change; NotFound is kept apart from Skipped.
    /// </summary>
    Skipped,
    Applied,
    NotFound,
}
