/*
 * Immutable value pairing a count for today with its goal.
 */
namespace Fenlelix.Client
{
    public sealed record DailyProgress(int Today, int Goal);
}
