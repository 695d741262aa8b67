/*
 * Immutable record of sync limits; Default holds the initializer values, and callers change single
 * limits through init or with-expressions.
 */
namespace CalraVo.Client.Sync;

public sealed record SyncOptions
{
    public int PullPageSize { get; init; } = 500;
    public int MaxOperationsPerPush { get; init; } = 100;
    public int MaxPushRounds { get; init; } = 8;
    public int MaxAttemptsBeforeParking { get; init; } = 5;
    public int MaxPullPages { get; init; } = 1_000;

    public static SyncOptions Default { get; } = new();
}
