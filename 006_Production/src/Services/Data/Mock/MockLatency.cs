namespace Production.Services.Data.Mock;

/// <summary>
/// Deterministic 150–400ms read latency so mock mode exercises Studio's loading and
/// progress states like a network would. Keyed on a fixed seed — never wall-clock or
/// machine randomness, per deterministic-mockdata-seeding. Off in unit tests.
/// </summary>
internal static class MockLatency
{
    /// <summary>
    /// A fixed seed makes the delay sequence repeat from launch to launch.
    /// </summary>
    private static readonly Random Rng = new(20260912);

    /// <summary>Wait a seeded 150–400ms; a no-op when <paramref name="enabled"/> is false.</summary>
    public static Task WaitAsync(bool enabled, CancellationToken ct)
    {
        if (!enabled) return Task.CompletedTask;
        int delay;
        // Random is not thread-safe, so concurrent sources share it under a lock. Next(250) yields
        // 0–249, e.g. 0 → 150ms and 249 → 399ms.
        lock (Rng) delay = 150 + Rng.Next(250); // 150–399ms
        // Cancelling the token ends the delay with a cancellation instead of a completed wait.
        return Task.Delay(delay, ct);
    }
}
