namespace Production.Services.Data.Mock;

/// <summary>Frozen demo-time clock. See class doc on <see cref="MockSourceProvider"/> for why we freeze.</summary>
public sealed class MockClock : IClock
{
    /// <summary>The frozen moment. Chosen to be deep in the project's construction window so day-window filters in the mock data produce a populated dashboard.</summary>
    public static readonly DateTimeOffset Frozen = new(2026, 9, 9, 19, 42, 0, TimeSpan.FromHours(2));

    public DateTimeOffset Now => Frozen;
    /// <summary>
    /// Today is the date in the +02:00 offset of the frozen moment, so it is the 9th, not a UTC
    /// date.
    /// </summary>
    public DateTime Today => Frozen.Date;
}
