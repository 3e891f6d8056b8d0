using System;

namespace Production.Services.Data;

/// <summary>
/// Marker type for a write or delete that produces no payload. Unlike <see cref="bool"/>,
/// which conflates "it worked" with "the answer is false", this encodes its own success.
/// </summary>
public sealed class Unit
{
    /// <summary>
    /// A private constructor keeps Value the only instance, so any Unit that is returned means
    /// success.
    /// </summary>
    private Unit() { }

    /// <summary>The single value carried by a successful payload-free operation.</summary>
    public static readonly Unit Value = new();
}

/// <summary>
/// The honest outcome of a data operation.
///
/// <para>
/// This exists to make one distinction the type system could not express before:
/// a genuinely empty result versus the inability to check. A boolean or a nullable
/// forced callers to collapse both into the same value. Each member here names a
/// distinct condition.
/// </para>
/// </summary>
public abstract record DataResult<T>
{
    /// <summary>Reached the well and returned this value. May be an empty collection.</summary>
    public sealed record Ok(T Value) : DataResult<T>;

    /// <summary>
    /// The row changed since it was read. The remote row is attached
    /// because it is what merge UI needs — the caller must not have to go back for it.
    /// </summary>
    public sealed record Conflict(T Current) : DataResult<T>;

    /// <summary>The addressed row does not exist (or is not visible, which amounts to the same thing).</summary>
    public sealed record NotFound : DataResult<T>;

    /// <summary>Refused by policy or grant. Code is the server's.</summary>
    public sealed record Forbidden(string Code) : DataResult<T>;

    /// <summary>No connectivity. Distinct from <see cref="Failed"/> so callers can queue rather than alarm.</summary>
    public sealed record Offline : DataResult<T>;

    /// <summary>Reached the well and it refused or errored.</summary>
    public sealed record Failed(string Code, string Detail = "") : DataResult<T>;

    /// <summary>
    /// Answered from cache rather than the well. Distinct from <see cref="Offline"/> so a caller can show a
    /// possibly-stale screen instead of an error. <see cref="At"/> says how old the answer is.
    /// </summary>
    public sealed record Cached(T Value, DateTimeOffset At) : DataResult<T>;
}
