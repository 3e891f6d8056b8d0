namespace Production.Services.Data.Bcfzip;

/// <summary>
/// The image step's failures, classed by what each one costs.
/// </summary>
public static class ImportImageRules {
    public const string Unsupported = "unsupported_format", Conversion = "conversion_failed",
        TooLarge = "too_large", TooManyPixels = "too_many_pixels", Missing = "missing",
        Unreadable = "unreadable", SourceUnavailable = "source_unavailable", Offline = "offline",
        Forbidden = "forbidden", Store = "write_failed", AdoptedMismatch = "adopted_mismatch";

    /// <summary>Offline and Forbidden end the import; a bad image is permanent; everything else is deferred.</summary>
    public static ImageFailureClass ClassOf(string code) => code switch {
        Offline or Forbidden => ImageFailureClass.Stopping,
        // An unavailable or malformed settled file is one bad image, not a reason to stop every importer.
        Missing or TooLarge or Unsupported or Conversion or TooManyPixels or Unreadable or AdoptedMismatch =>
            ImageFailureClass.Permanent,
        _ => ImageFailureClass.Deferred
    };

    /// <summary>
    /// The source reader's vocabulary: a failure permanent for the image stays permanent, anything else is deferred.
    /// </summary>
    public static ImageFailureClass ClassOfRead(string? code) =>
        ClassOf(code) == ImageFailureClass.Permanent ? ImageFailureClass.Permanent : ImageFailureClass.Deferred;

    /// <summary>
    /// Only Offline and Forbidden stop.
    /// </summary>
    public static bool Stops(string code) => ClassOf(code) == ImageFailureClass.Stopping;
}
