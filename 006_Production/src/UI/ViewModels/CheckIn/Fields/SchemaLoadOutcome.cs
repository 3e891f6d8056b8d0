using Production.Services.Data;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields;

/// <summary>
/// How opening the check‑in turned out, in terms the dialog can act on.
/// Condenses <see cref="DataResult{T}"/> so the dialog does not repeat its cases.
/// </summary>
public sealed class SchemaLoadOutcome
{
    public FormSchema? Schema { get; private set; }

    /// <summary>Set when the form came from the offline cache rather than the network.</summary>
    public DateTimeOffset? CachedAt { get; private set; }

    /// <summary>Resource key of the message to show when there is no usable form.</summary>
    public string? FailureKey { get; private set; }

    /// <summary>
    /// Only set for the Failed case; other failures carry a key alone.
    /// </summary>
    public string? FailureCode { get; private set; }

    /// <summary>
    /// Exactly one of Schema or FailureKey ends up set; CachedAt is set only alongside a cached
    /// Schema.
    /// </summary>
    public static SchemaLoadOutcome From(DataResult<FormSchema> result)
    {
        switch (result)
        {
            // Ok or Cached with a null Value fall through to the default unavailable failure.
            case DataResult<FormSchema>.Ok { Value: not null } ok:
                return new SchemaLoadOutcome { Schema = ok.Value };
            case DataResult<FormSchema>.Cached { Value: not null } cached:
                return new SchemaLoadOutcome { Schema = cached.Value, CachedAt = cached.At };
            case DataResult<FormSchema>.Offline:
                return Fail("Pointage_FormOffline");
            case DataResult<FormSchema>.Forbidden:
                return Fail("Pointage_ErrForbidden");
            case DataResult<FormSchema>.NotFound:
                return Fail("Pointage_FormNoSchema");
            case DataResult<FormSchema>.Failed failed:
                return new SchemaLoadOutcome { FailureKey = "Pointage_FormUnavailable", FailureCode = failed.Code };
            // Any other result shape still yields a failure key, so the dialog always has
            // something to show.
            default:
                return Fail("Pointage_FormUnavailable");
        }
    }

    private static SchemaLoadOutcome Fail(string key) => new() { FailureKey = key };
}
