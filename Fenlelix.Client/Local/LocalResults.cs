/*
 * Immutable value results returned by apply and write operations.
 */
namespace Fenlelix.Client.Local;

public readonly record struct ApplyResult(ApplyOutcome Outcome, bool LocalLost = false, bool DeletedChanged = false);

public readonly record struct WriteResult(bool Changed, bool Stale, long Lv);
