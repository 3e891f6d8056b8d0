using System.Globalization;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// What the user reads when an import stops, says why, and whether the left-out rows can be
/// imported again.
///
/// This layer returns sentence names and locale-neutral data. The dialog resolves the
/// sentences with the active language.
/// </summary>
public static class ImportReportRules
{
    /// <summary>How many unmatched people get a name; the rest are counted, so the report cannot outgrow the screen.</summary>
    private const int AssigneesShown = 10;

    /// <summary>The separator between a topic's title and the BCF file's name in a failure line.</summary>
    private const string BeforeFile = " · ";

    /// <summary>
    /// What to say about a finished import: what was created or added, what was left because
    /// it was already there, what was ignored and why, and how it ended when it did not end
    /// normally.
    /// </summary>
    public static IReadOnlyList<UiLine> Lines(BcfImportReport report)
    {
        var lines = new List<UiLine>();

        // When nothing was created or added but rows already existed, the already-there line
        // stands alone instead of following a run of zeros.
        if (report.TopicsCreated == 0 && report.TopicsCompleted == 0
            && report.ViewpointsAdded == 0 && report.CommentsAdded == 0 && report.ImagesSent == 0
            && report.AlreadyThere > 0)
        {
            lines.Add(new UiLine("Import_ReportAlready", report.AlreadyThere));
        }
        else
        {
            // When there is work, the created and added lines always appear, even at zero, so the
            // outcome is explicit.
            lines.Add(new UiLine("Import_ReportCreated", report.TopicsCreated));
            if (report.TopicsCompleted > 0)
                lines.Add(new UiLine("Import_ReportCompleted", report.TopicsCompleted));
            lines.Add(new UiLine("Import_ReportAdded",
                report.ViewpointsAdded, report.CommentsAdded, report.ImagesSent));
            if (report.AlreadyThere > 0)
                lines.Add(new UiLine("Import_ReportAlready", report.AlreadyThere));
        }

        // Grouped under one counted heading; each row names itself and says why.
        if (report.Ignored.Count > 0)
        {
            lines.Add(new UiLine("Import_ReportIgnored", report.Ignored.Count));
            foreach (var ignored in report.Ignored)
            {
                // Each ignored row carries its own reason as a nested line, so it is resolved in
                // the active language.
                var reason = IgnoreReasonKey(ignored.Reason);
                lines.Add(new UiLine("Import_PairLine", Name(ignored.Title), new UiLine(reason)));
            }
        }

        // What was refused, each line saying what the row is, which file it came from, and why.
        //
        // "status_missing" is not listed here: the stop line says it once, in words, instead of
        // repeating the code once per topic.
        var listed = report.Failures.Where(f => f.Code != "status_missing").ToList();
        if (listed.Count > 0)
        {
            lines.Add(UiLine.Warn("Import_ReportFailures", listed.Count));
            foreach (var failure in listed)
            {
                var reason = FailureReason(failure.Code);
                // A failure with no name cannot say which row it was, so only its reason is shown,
                // in the warning colour.
                lines.Add(string.IsNullOrEmpty(failure.Name)
                    ? Highlight(reason)
                    : UiLine.Warn("Import_FailLineKind", new UiLine(KindKey(failure.Kind)),
                                  FailureName(failure), reason));
            }
        }

        // Null means there is no one to list; blank values and values differing only by case are
        // merged first.
        var unmatched = Unmatched(report.UnmatchedAssignees);
        if (unmatched != null)
            lines.Add(UiLine.Warn("Import_ReportUnmatched", unmatched));

        var stop = StopLine(report);
        if (stop != null) lines.Add(stop);

        // Only one session outcome is ever reported; any other removal state adds no line.
        if (report.Removal == SessionRemoval.Removed)
            lines.Add(new UiLine("Import_SessionRemoved"));
        else if (report.Removal == SessionRemoval.Failed)
            lines.Add(UiLine.Warn("Import_SessionKept"));
        else if (report.Removal == SessionRemoval.NotEmpty)
            lines.Add(UiLine.Warn("Import_SessionNotEmpty"));

        if (OffersReplay(report))
            lines.Add(new UiLine("Import_Replay"));

        return lines;
    }

    /// <summary>
    /// What a failure code tells the user, in the product's words.
    ///
    /// This must not collapse to "something went wrong": a picture that is too large and a
    /// topic whose status is missing are opposite instructions.
    /// </summary>
    public static UiLine FailureReason(string code) => code switch
    {
        "too_large"         => new UiLine("Import_FailTooLarge"),
        "too_many_pixels"   => new UiLine("Import_FailImagePixels"),
        "unsupported_format"=> new UiLine("Import_FailFormat"),
        "conversion_failed" => new UiLine("Import_FailConversion"),
        "missing" or "unreadable" => new UiLine("Import_FailMissing"),
        "forbidden" or "not_found" or "offline" or "bad_key" or "write_failed"
            or "adopted_mismatch" => new UiLine("Import_FailStore"),
        "deferred_viewpoint" or "source_unavailable"
                            => new UiLine("Import_FailDeferredViewpoint"),
        "deferred_comment"  => new UiLine("Import_FailDeferredComment"),
        "image_orphan"      => new UiLine("Import_FailImageOrphan"),
        "guid_elsewhere"    => new UiLine("Import_FailElsewhere"),
        "row_too_large"     => new UiLine("Import_FailRowTooLarge"),
        "unexpected_answer" => new UiLine("Import_FailUnexpected"),
        "short_insert"      => new UiLine("Import_FailNotConfirmed"),
        "status_missing"    => new UiLine("Import_StopNoOpenStatus"),
        "exception"         => new UiLine("Import_FailLocal"),
        "bad_value"         => new UiLine("Import_FailBadValue"),
        _ when IsServerShaped(code) =>
            // An unrecognised code from the server: say it is one of those and carry the code,
            // because that is the bit someone with the file can act on.
            new UiLine("Import_FailRow", code),
        _ => new UiLine("Import_FailOther")
    };

    /// <summary>
    /// A code the server sent: an "http_" status, or a 5-character token of upper-case ASCII
    /// letters and digits with at least one digit.
    /// </summary>
    private static bool IsServerShaped(string? code) =>
        code is not null
        && (code.StartsWith("http_", StringComparison.Ordinal) && code.Length > 5
            || (code.Length == 5 && code.Any(char.IsAsciiDigit) && code.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c))));

    /// <summary>Each kind of row reads in the product's words.</summary>
    public static string KindKey(ImportFailureKind kind) => kind switch
    {
        ImportFailureKind.Topic     => "Import_KindTopic",
        ImportFailureKind.Viewpoint => "Import_KindViewpoint",
        ImportFailureKind.Comment   => "Import_KindComment",
        _                           => "Import_KindImage"
    };

    /// <summary>Why a topic was ignored rather than overwritten.</summary>
    public static string IgnoreReasonKey(IgnoreReason reason) => reason switch
    {
        IgnoreReason.HeldElsewhere   => "Import_IgnoredElsewhere",
        IgnoreReason.DuplicateInFile => "Import_IgnoredDuplicate",
        _                            => "Import_IgnoredBadGuid"
    };

    /// <summary>
    /// Whether this import left something behind that another pass could finish: a row left
    /// for a second pass, a session that could not be closed, or an import that stopped early.
    /// </summary>
    public static bool OffersReplay(BcfImportReport report)
    {
        // A missing status stops any replay, because a second pass would be refused the same way
        // until the board has the status.
        if (report.SessionRemoved || HasMissingStatus(report)) return false;
        // Leftover session rows or a session that could not be removed mean a second pass has
        // something to finish.
        if (report.SessionNotEmpty || report.SessionRemovalFailed
            || report.Failures.Any(f => IsLeftForAReplay(f.Code)))
            return true;
        // These stop reasons end a run before all of it was sent; other stop reasons do not offer
        // a replay.
        return report.Stop is ImportStopReason.Cancelled or ImportStopReason.Offline
            or ImportStopReason.Forbidden or ImportStopReason.BatchRefused
            or ImportStopReason.AccountChanged or ImportStopReason.AnswerUnreadable
            or ImportStopReason.OrgNotAllowed;
    }

    /// <summary>A per-row failure that was left for a second pass rather than refused.</summary>
    public static bool IsLeftForAReplay(string code) =>
        code is "deferred_viewpoint" or "deferred_comment" or "image_orphan";

    /// <summary>
    /// The report's counts only: what was created and what was added.
    /// </summary>
    public static IReadOnlyList<UiLine> CountsOnly(BcfImportReport report)
    {
        var lines = new List<UiLine>();
        // Unlike Lines, this leaves out completed topics, ignored rows and failures.
        lines.Add(new UiLine("Import_ReportCreated", report.TopicsCreated));
        lines.Add(new UiLine("Import_ReportAdded",
            report.ViewpointsAdded, report.CommentsAdded, report.ImagesSent));
        return lines;
    }

    /// <summary>
    /// Whether the differences step -- and therefore review -- is reachable for this import:
    /// there are differences, and the import ended in a way that leaves them usable.
    /// </summary>
    public static bool OffersReview(BcfImportReport report, BcfImportPlan plan) =>
        plan.Differences.Count > 0
        && (report.Stop == ImportStopReason.None
            || report.Stop == ImportStopReason.Cancelled
            || report.Stop == ImportStopReason.BatchRefused
            || report.Stop == ImportStopReason.LocalError
            || report.Stop == ImportStopReason.AnswerUnreadable);

    /// <summary>The refused row's code means the topic's status is not on this project's board.</summary>
    private static bool HasMissingStatus(BcfImportReport report) =>
        report.Failures.Any(f => f.Code == "status_missing");

    /// <summary>A line that says something went wrong reads in the warning colour.</summary>
    private static UiLine Highlight(UiLine line) => UiLine.Warn(line.Key, line.Args.ToArray());

    /// <summary>Why the import stopped. The words come from the reason only.</summary>
    private static UiLine? StopLine(BcfImportReport report) => report.Stop switch
    {
        ImportStopReason.Cancelled => UiLine.Warn("Import_StopCancelled"),
        ImportStopReason.Offline => UiLine.Warn("Import_StopOffline"),
        ImportStopReason.Forbidden => UiLine.Warn("Import_StopForbidden"),
        // When a missing status is why the batch was refused, the line says so in words
        // instead of the raw code.
        ImportStopReason.BatchRefused => UiLine.Warn(
            HasMissingStatus(report) ? "Import_StopNoOpenStatus" : "Import_StopRefused"),
        ImportStopReason.AccountChanged => UiLine.Warn("Import_StopAccount"),
        ImportStopReason.LocalError => UiLine.Warn("Import_StopLocal"),
        ImportStopReason.AnswerUnreadable => UiLine.Warn("Import_StopUnreadable"),
        ImportStopReason.OrgNotAllowed => UiLine.Warn("Import_OrgNotAllowed"),
        _ => null
    };

    /// <summary>
    /// The summary of people it could not match -- deduplicated in file order and cut to the
    /// report's line budget like every other name it prints.
    /// </summary>
    private static UiLine? Unmatched(IReadOnlyList<UnmatchedAssignee> assignees)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var person in assignees)
        {
            // Values are trimmed before comparison, so " Ann" and "ann" count as one person.
            var v = (person.FileValue ?? "").Trim();
            if (v.Length > 0 && values.Add(v)) names.Add(v);
        }
        if (names.Count == 0) return null;

        var line = string.Join(", ", names.Take(AssigneesShown).Select(Name));
        // For example, twelve distinct people show ten names, then " … (+2)".
        var rest = names.Count - AssigneesShown;
        return UiLine.Bounded(rest > 0
            ? line + " …"
                + " (+" + rest.ToString(CultureInfo.InvariantCulture) + ")"
            : line);
    }

    /// <summary>A name within the report's line budget.</summary>
    private static string Name(string text) => ImportTextLimits.Shown(text, ImportTextLimits.ListedName);

    /// <summary>
    /// A failed row's name within its line budget. When the BCF file's name is attached to the
    /// topic title, the title and the file name are cut separately.
    /// </summary>
    private static object FailureName(ImportFailure failure)
    {
        // A null name or file is treated as "", which takes the plain, uncut path.
        var name = failure.Name ?? "";
        var file = failure.File ?? "";
        var joined = BeforeFile + file;
        // Cut only when the file name is attached to the topic title as its suffix.
        if (file.Length == 0 || name.Length <= joined.Length
            || !name.EndsWith(joined, StringComparison.Ordinal))
            return Name(name);

        // Strips the " · file" suffix so the title and the file name each get their own budget.
        var title = name[..^joined.Length];
        return UiLine.Bounded(Name(title) + BeforeFile
            + ImportTextLimits.Shown(file, BcfReadLimits.Default.MaxEntryNameChars));
    }
}
