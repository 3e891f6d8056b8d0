using System;
using System.Collections.Generic;
using System.Linq;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// The import window's decisions, kept free of the window so that the button states, what
/// the footer wants to say, how far a run has come, which value each import field may
/// settle on and the size and order of the lists beside are judged by tests
/// instead of being arrived at in the XAML.
/// </summary>
public static class ImportRunRules
{
    /// <summary>
    /// A removal answer failing with this code or the next one reads as not empty, not as a
    /// failure.
    /// </summary>
    public const string SessionNotEmptyCode = "notEmpty";
    public const string SessionOthersContentCode = "othersContent";

    /// <summary>
    /// What the phase allows: the start button must be on every phase a mapping change can be
    /// checked in — refusing it somewhere else than on the phase it belongs to —
    /// and enabled only when the import <em>would</em> start.
    /// </summary>
    public static ImportControls Controls(ImportPhase phase, ImportMappingTable mapping, BcfImportPlan plan)
    {
        switch (phase)
        {
            case ImportPhase.Ready:
            {
                // Refused from the mapping table and the plan; without a plan it is a local error.
                var refusal = plan is null ? "Import_ErrLocal"
                    : ImportPreviewRules.StartRefusalKey(mapping, plan);
                return new ImportControls
                {
                    CanStart = refusal is null, StartRefusalKey = refusal,
                    CanEditMapping = true, ShowsChoice = true, MayClose = true,
                };
            }

            case ImportPhase.Planning:
                // The settings must stay in reach while the read runs.
                return new ImportControls { CanEditMapping = true, ShowsChoice = true, MayClose = true };

            case ImportPhase.Failed:
                // Fixing the thing that made the check fail must still be possible in the window. The
                // refusal is kept in view.
                return new ImportControls { StartRefusalKey = "Import_ErrLocal", CanEditMapping = true, ShowsChoice = true, MayClose = true };

            case ImportPhase.Running:
                // Only the stop is offered while running; the mapping is locked and the window may
                // not close.
                return new ImportControls { ShowsStop = true, CanStop = true };

            case ImportPhase.Stopping:
                // The stop stays visible but disabled once asked for, so it cannot be pressed
                // twice.
                return new ImportControls { ShowsStop = true };

            default:
                // Any other phase only allows closing.
                return new ImportControls { MayClose = true };
        }
    }

    /// <summary>
    /// What the footer line says for a phase and a progress figure: the refusal
    /// shows on the Ready and Failed phases, the rest belong to the phase, and a run that has
    /// not got a single figure yet counts from the plan's own sizes. Null means no line at all.
    /// </summary>
    public static UiLine FooterLine(ImportPhase phase, ImportMappingTable mapping,
        BcfImportPlan plan, ImportProgress progress)
    {
        switch (phase)
        {
            case ImportPhase.Running:
            {
                // The plan's own sizes until the first figure arrives.
                if (progress is not null)
                {
                    return new UiLine("Import_Progress", progress.TopicsDone, progress.TopicsTotal,
                        progress.ImagesDone, progress.ImagesTotal);
                }

                if (plan is null)
                {
                    return null;
                }

                // Before the first figure, the images total counts only viewpoints that carry an
                // image. Example: two topics with viewpoint images 1 and 2 give 0/2 topics and 0/3
                // images.
                return new UiLine("Import_Progress", 0, plan.Topics.Count,
                    0, plan.Topics.Sum(t => t.Viewpoints.Count(v => v.Image is not null)));
            }

            case ImportPhase.Stopping: return new UiLine("Import_Stopping");

            // The refusal belongs to the Ready and Failed pages.
            case ImportPhase.Ready:
            case ImportPhase.Failed:
            {
                // The footer reads the refusal from Controls, so the button and the footer line
                // cannot disagree.
                var refusal = Controls(phase, mapping, plan).StartRefusalKey;
                // No refusal means no footer line at all.
                return refusal is null ? null : UiLine.Warn(refusal);
            }

            default: return null;
        }
    }

    /// <summary>
    /// The progress bar along the bottom of the dialog: a run's topics done plus
    /// its images done over its two totals, zero before the first figure, and null outside
    /// a run.
    /// </summary>
    public static double? ProgressFraction(ImportPhase phase, ImportProgress progress)
    {
        // Stopping keeps the bar, so it does not vanish while the run winds down.
        if (phase != ImportPhase.Running && phase != ImportPhase.Stopping)
        {
            return null;
        }

        if (progress is null)
        {
            return 0;
        }

        // Negative figures count as zero, so a stray negative total cannot drive the fraction
        // below zero or past one.
        var total = Math.Max(0, progress.TopicsTotal) + Math.Max(0, progress.ImagesTotal);
        if (total == 0)
        {
            return 0;
        }

        var done = Math.Max(0, progress.TopicsDone) + Math.Max(0, progress.ImagesDone);
        // Capped at one: done figures that overtake their totals still show a full bar. Example: 3
        // of 4 topics and 5 of 6 images give 8 / 10 = 0.8.
        return Math.Min(1, (double)done / total);
    }

    /// <summary>
    /// The mapping table's label for one target field.
    /// </summary>
    public static string FieldLabelKey(MappingField field) => field switch
    {
        MappingField.Status => "Import_MapStatus",
        MappingField.Priority => "Import_MapPriority",
        _ => "Import_MapType",
    };

    /// <summary>
    /// What a table field reads: the file's label, or where the file states none, the
    /// localized "not stated" text.
    /// </summary>
    public static string FileLabel(MappingRow row, Func<string, string> localize)
        => string.IsNullOrEmpty(row.FileLabel) ? localize("Import_MapNotStated") : row.FileLabel;

    /// <summary>
    /// The options a table field's dropdown offers: None first where a field can be left
    /// alone, then the target's own definitions in their own order — and for the enumerated
    /// kinds never a word of the file.
    /// </summary>
    public static IReadOnlyList<MappingChoice> Choices(MappingField field,
        ImportCatalogue catalogue, Func<string, string> localize)
    {
        var choices = new List<MappingChoice>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        switch (field)
        {
            // Status offers no None entry: a status must always settle on a key.
            case MappingField.Status:
                // The list carries each key once.
                foreach (var k in catalogue.Statuses.Where(s => s is not null)
                    .OrderBy(s => s.SortOrder).ThenBy(s => s.Key, StringComparer.Ordinal))
                {
                    // Empty keys are skipped, and a key met again after sorting keeps only its
                    // first place.
                    if (!string.IsNullOrEmpty(k.Key) && seen.Add(k.Key))
                    {
                        choices.Add(new MappingChoice(k.Key, catalogue.StatusLabelOf(k.Key)));
                    }
                }
                break;

            case MappingField.Priority:
                // Listed by rank.
                choices.Add(new MappingChoice(null, localize("Import_MapNone")));
                foreach (var p in catalogue.Priorities.Where(p => p is not null)
                    .OrderBy(p => p.Rank).ThenBy(p => p.SortOrder).ThenBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(p.Key) && seen.Add(p.Key))
                    {
                        choices.Add(new MappingChoice(p.Key, catalogue.PriorityLabelOf(p.Key)));
                    }
                }
                break;

            default:
                choices.Add(new MappingChoice(null, localize("Import_MapNone")));
                // Types keep the catalogue's own order; only empty or repeated names are dropped.
                foreach (var type in catalogue.Types)
                {
                    // The set holds the types and the service orders them.
                    if (!string.IsNullOrEmpty(type) && seen.Add(type))
                    {
                        choices.Add(new MappingChoice(type, type));
                    }
                }
                break;
        }

        return choices;
    }

    /// <summary>
    /// The entry whose value the combo shows for a target — null when the value is none, or is
    /// one no current entry carries: the combo then shows nothing instead of leaving
    /// the last load's choice behind.
    /// </summary>
    public static MappingChoice Chosen(IReadOnlyList<MappingChoice> choices, string targetKey)
        => choices.FirstOrDefault(c => string.Equals(c.Key, targetKey, StringComparison.Ordinal));

    /// <summary>
    /// The guids the archive's <em>topics</em> carry — valid and deduplicated, in
    /// the order the archive names them in. A name that is not a valid identifier is skipped.
    /// </summary>
    public static IReadOnlyList<Guid> TopicGuids(BcfArchive archive)
    {
        var guids = new List<Guid>();
        var seen = new HashSet<Guid>();
        foreach (var topic in archive.Topics)
        {
            // Null topics and names that do not normalise are skipped; the first of two equal
            // guids keeps its place.
            if (topic is not null
                && ImportGuids.TryNormalise(topic.RawGuid, out var g)
                && seen.Add(g))
            {
                guids.Add(g);
            }
        }

        return guids;
    }

    /// <summary>
    /// The value of a successful result; any other result settles nothing and gives null.
    /// </summary>
    public static T Fresh<T>(DataResult<T> result) where T : class
        => result is DataResult<T>.Ok ok ? ok.Value : null;

    /// <summary>
    /// Whether removing the new section takes the session's abandoned path: only
    /// for a new session whose run never started.
    /// </summary>
    public static bool RemovesAbandonedSession(bool isNewSession, bool runStarted) => isNewSession && !runStarted;

    /// <summary>
    /// The review link's label, carrying the count of differences.
    /// </summary>
    public static UiLine ReviewLabel(int differences) => new("Import_ReviewOpen", differences);

    /// <summary>
    /// What a removal verdict means: success removes, a not-empty refusal (own or foreign
    /// content) means not empty, every other answer is a failure.
    /// </summary>
    public static SessionRemoval RemovalOf(DataResult<Unit> verdict)
    {
        if (verdict is DataResult<Unit>.Ok)
        {
            return SessionRemoval.Removed;
        }

        if (verdict is DataResult<Unit>.Failed failed
            && (failed.Code == SessionNotEmptyCode || failed.Code == SessionOthersContentCode))
        {
            return SessionRemoval.NotEmpty;
        }

        return SessionRemoval.Failed;
    }

    /// <summary>
    /// Whether the before-check has something to say against removing the session:
    /// an unrecognisable reply, or any topic at all. Null means nothing blocks the removal.
    /// </summary>
    public static SessionRemoval? RemovalBlockedBy(DataResult<ImportSessionState> state)
    {
        var fresh = Fresh(state);
        if (fresh is null)
        {
            return SessionRemoval.Failed;
        }

        // Any known topic blocks the removal, whoever it belongs to.
        return fresh.Topics.Count != 0 ? SessionRemoval.NotEmpty : null;
    }

    /// <summary>
    /// The refusal before a run starts — the same reasons StopAfterException
    /// keeps, so that a refusal before the run and a check that failed halfway say the same thing.
    /// </summary>
    public static ImportStopReason StartRefusal(bool orgWritable, Guid judgedFor, Guid signedIn)
    {
        // The order decides which reason wins when several hold: organisation first, then sign-in,
        // then a changed account.
        if (!orgWritable)
        {
            return ImportStopReason.OrgNotAllowed;
        }

        // An empty signed-in id is read as offline, before it is compared with the judged account.
        if (signedIn == Guid.Empty)
        {
            return ImportStopReason.Offline;
        }

        return signedIn != judgedFor ? ImportStopReason.AccountChanged : ImportStopReason.None;
    }

    /// <summary>
    /// Whether a new session's label may still be removed: only when nothing would
    /// refuse a start and the run did not stop on a changed account.
    /// </summary>
    public static bool MayRemoveNewSession(bool orgWritable, Guid judgedFor, Guid signedIn, ImportStopReason stop)
        => StartRefusal(orgWritable, judgedFor, signedIn) == ImportStopReason.None
           && stop != ImportStopReason.AccountChanged;

    /// <summary>
    /// What an exception that is none of the run's own reasons becomes — a stop already recorded
    /// always wins, whatever it says, and a local error is what is left.
    /// </summary>
    public static ImportStopReason StopAfterException(ImportStopReason current) => current == ImportStopReason.None ? ImportStopReason.LocalError : current;
}
