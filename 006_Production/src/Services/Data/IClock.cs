using System;

namespace Production.Services.Data;

/// <summary>
/// The clock abstraction the timesaving services read "now" and "today" through,
/// so they are testable under a fixed clock. Production wires
/// <see cref="SystemClock"/>.
/// </summary>
public interface IClock
{
    /// <summary>The current instant.</summary>
    DateTimeOffset Now { get; }

    /// <summary>Today, in the local clock.</summary>
    DateTime Today { get; }
}

/// <summary>Production clock — reads the host's local time.</summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Both values are read from the host's local time zone on every access. Nothing is cached, so
    /// two reads can straddle midnight.
    /// </summary>
    public DateTimeOffset Now => DateTimeOffset.Now;
    public DateTime Today => DateTime.Today;
}
