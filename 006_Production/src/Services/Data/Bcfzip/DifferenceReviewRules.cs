using System.Collections.Generic;
using System.Linq;
using Production.Models;
namespace Production.Services.Data.Bcfzip;

/// <summary>
/// How the review presents each difference, and how it classifies the push's outcome. Pure CLR: the view holds
/// it as state and surfaces what each difference says.
/// </summary>
public static class DifferenceReviewRules {
    /// <summary>
    /// An em dash, not a hyphen, marks an unstated provenance part.
    /// </summary>
    private const string Dash = "—";

    /// <summary>The language key naming the field a difference is about.</summary>
    public static string FieldKey(DifferenceField field) => field switch {
        DifferenceField.Status => "Import_DiffStatus",
        DifferenceField.Priority => "Import_DiffPriority",
        DifferenceField.Assignee => "Import_DiffAssignee",
        DifferenceField.DueDate => "Import_DiffDue",
        DifferenceField.Title => "Import_DiffTitleField",
        // The description is the remaining editable header field.
        _ => "Import_DiffDescription"
    };

    /// <summary>
    /// The one comparison sentence for a difference: the file's side and the project's, keyed by field. An empty
    /// side reads as the "none" line rather than disappearing, so a value set only here does not make the line collapse.
    /// </summary>
    public static UiLine Sentence(HeaderDifference difference) => new("Import_DiffLine",
        difference.Ref, new UiLine(FieldKey(difference.Field)), Side(difference.Ours), Side(difference.Theirs));

    /// <summary>
    /// The faded who-and-when rider for a modified field, or null when the file says neither; an unstated date
    /// or author reads as the dash. The date reads through the clock's zone, falling back to the raw text when it
    /// is not the format BCF uses.
    /// </summary>
    public static UiLine Provenance(HeaderDifference difference, System.DateTimeOffset now,
                                    System.TimeZoneInfo zone) {
        // Null and whitespace-only both collapse to empty, so an author with only spaces counts as
        // unstated and the rider can vanish entirely.
        string date = (difference.ModifiedDate ?? "").Trim();
        string author = (difference.ModifiedAuthor ?? "").Trim();
        if (date.Length == 0 && author.Length == 0) return null;
        string when = date.Length == 0
            ? Dash
            : ImportDates.PastInstant(date, System.DateTimeOffset.MaxValue) is { } instant
                ? DisplayDates.DayTime(instant, now, zone) : date;
        // The author text is shown trimmed but otherwise as the file wrote it.
        return new UiLine("Import_DiffModified", when, author.Length == 0 ? Dash : author);
    }

    /// <summary>
    /// Each ticked difference's current state from the one push's outcome. A conflict or a missing topic reads as
    /// stale, a refusal as refused, an offline or cached answer as offline, and anything else as failed.
    /// </summary>
    public static DifferenceLineState After(DataResult<BcfTopic> outcome) => outcome switch {
        DataResult<BcfTopic>.Ok => DifferenceLineState.Applied,
        DataResult<BcfTopic>.Conflict or DataResult<BcfTopic>.NotFound => DifferenceLineState.Stale,
        DataResult<BcfTopic>.Forbidden => DifferenceLineState.Refused,
        DataResult<BcfTopic>.Offline or DataResult<BcfTopic>.Cached => DifferenceLineState.Offline,
        _ => DifferenceLineState.Failed
    };

    /// <summary>The outcome line a state reports under, or null while it still waits for the apply.</summary>
    public static string? StateKey(DifferenceLineState state) => state switch {
        DifferenceLineState.Applied => "Import_DiffApplied",
        DifferenceLineState.Stale => "Import_DiffStale",
        DifferenceLineState.Refused => "Import_DiffRefused",
        DifferenceLineState.Failed => "Import_DiffFailed",
        DifferenceLineState.Offline => "Bcf_ErrOffline",
        _ => null
    };

    /// <summary>The caption an info-only row carries in place of an outcome, or null when the field applies.</summary>
    public static string? InfoOnlyKey(HeaderDifference difference) => difference.IsApplicable ? null : "Import_DiffInfoOnly";

    /// <summary>
    /// Whether a difference may be ticked in a given state: only an applicable difference that has not yet
    /// resolved, or whose change was stopped by a lost connection. An info-only field never ticks, and a refused,
    /// stale or failed change stays for the reviewer to exclude.
    /// </summary>
    public static bool MayTick(HeaderDifference difference, DifferenceLineState state) =>
        difference.IsApplicable && (state == DifferenceLineState.Pending || state == DifferenceLineState.Offline);

    /// <summary>Whether the apply button will do anything.</summary>
    public static bool MayApply(int tickedCount, bool applying) => tickedCount > 0 && !applying;

    /// <summary>
    /// The state a sibling difference takes once a ticked change to the same topic lands, or its current state when
    /// nothing has moved: an applicable difference still pending or stopped by a lost connection reads as stale.
    /// </summary>
    public static DifferenceLineState AfterSiblingApplied(HeaderDifference difference, DifferenceLineState current) =>
        difference.IsApplicable && current is DifferenceLineState.Pending or DifferenceLineState.Offline
            ? DifferenceLineState.Stale
            : current;

    /// <summary>
    /// The ticked applicable differences split by topic, one group per request: each request changes exactly one
    /// topic, so two topics always travel apart.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<HeaderDifference>> PatchGroups(
        IEnumerable<HeaderDifference> ticked) =>
        ticked.Where(d => d.IsApplicable).GroupBy(d => d.TopicId).Select(g => g.ToList()).ToList();

    // A side with no value reads as the "none" line.
    private static object Side(string? text) {
        // Only null and empty read as "none"; a whitespace-only side is shown as it stands.
        if (!string.IsNullOrEmpty(text)) return text;
        return new UiLine("Import_MapNone");
    }
}
