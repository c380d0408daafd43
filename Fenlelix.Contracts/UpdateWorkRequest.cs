/*
 * Update payload for a work, with a nullable title and a nullable daily character goal.
 */
namespace Fenlelix.Contracts;

public sealed record UpdateWorkRequest(
    string? Title,
    int? DailyGoalChars);
