using System.Globalization;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// What the user reads when the file could not be read at all.
///
/// Kept here so the wording is a rule: the dialog only puts it on the screen.
/// </summary>
public static class ImportReadFailures
{
    /// <summary>One line for why the file could not be read, with any numbers it needs.</summary>
    public static UiLine Sentence(BcfReadFailure failure) => failure.Kind switch
    {
        BcfReadFailureKind.FileTooLarge =>
            new UiLine("Import_ErrTooLarge", MibUp(failure.Seen), Mib(failure.Limit)),
        BcfReadFailureKind.TooManyEntries =>
            new UiLine("Import_ErrTooManyEntries", failure.Limit),
        BcfReadFailureKind.EntryTooLarge =>
            new UiLine("Import_ErrEntryTooLarge", failure.Where!, Mib(failure.Limit)),
        BcfReadFailureKind.TotalTooLarge =>
            new UiLine("Import_ErrTotalTooLarge", Mib(failure.Limit)),
        BcfReadFailureKind.TooManyTopics =>
            new UiLine("Import_ErrTooManyTopics", failure.Seen, failure.Limit),
        BcfReadFailureKind.NoTopics =>
            new UiLine("Import_ErrNoTopics"),
        _ => new UiLine("Import_ErrNotBcf")
    };

    /// <summary>The size in MiB rounded up to one decimal, so a file just over the limit never reads as equal to it.</summary>
    private static string MibUp(long bytes) =>
        (Math.Ceiling(bytes / (1024d * 1024 / 10)) / 10)
            .ToString("0.#", CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounding to the nearest tenth is used for limits; only the size the file was seen at rounds
    /// up.
    /// </summary>
    private static string Mib(long bytes) =>
        Math.Round(bytes / 1048576.0, 1).ToString("0.#", CultureInfo.InvariantCulture);
}
