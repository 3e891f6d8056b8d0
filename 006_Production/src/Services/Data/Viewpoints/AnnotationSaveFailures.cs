namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Maps a save failure code to the localisation key its message reports. PURE — no HTTP — so every
/// code has a test for the wording it produces without standing up the API.
///
/// <para>The backend names the condition, THIS module owns the words — the page never string-compares a
/// backend body.</para>
/// </summary>
public static class AnnotationSaveFailures
{
    public const string NotAuthorKey = "Ann_NotAuthor";
    public const string ForbiddenKey = "Bcf_ErrForbidden";
    public const string OfflineKey = "Bcf_ErrOffline";
    public const string TooLargeKey = "Ann_SaveTooLarge";
    public const string GenericKey = "Ann_SaveFailed";

    /// <summary>The localisation key for a failure code. Every code — and no code at all — resolves to
    /// something; unknown codes fall back to the generic key so a message is never blank.</summary>
    public static string MessageKeyFor(string? failureCode) => failureCode switch
    {
        "not_author" => NotAuthorKey,
        "forbidden" => ForbiddenKey,
        "offline" => OfflineKey,
        "too_large" => TooLargeKey,
        _ => GenericKey,
    };
}
