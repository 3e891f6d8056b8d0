using System.Globalization;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// What the user is shown about the file, the plan, and the archive's own notices.
///
/// The rules are the logic; the window only puts them on the screen. Every list has a hard
/// cap, and the notice sentences are groups by type rather than one line per item.
/// </summary>
public static class ImportPreviewRules
{
    private const int NamesShown = 3;
    private const string Ellipsis = "…";

    public static UiLine FileChosen(string fileName, BcfArchive archive)
    {
        // Null entries in the topic list are not counted, so the number shown matches the topics
        // that can actually be read.
        var topics = archive.Topics.Count(t => t != null);
        return new UiLine("Import_FileChosen", fileName, topics, archive.Version);
    }

    public static IReadOnlyList<UiLine> Summary(BcfArchive archive, BcfImportPlan plan)
    {
        // Lines come out in a fixed order: the version warning, then the file's totals, the plan,
        // what is ignored, and last what is adjusted quietly.
        var c = plan.Counts;
        var lines = new List<UiLine>();

        if (archive.VersionAssumed)
            lines.Add(UiLine.Warn("Import_VersionAssumed"));

        lines.Add(new UiLine("Import_CountFile", c.FileTopics, c.FileViewpoints, c.FileComments, c.FileImages));
        lines.Add(new UiLine("Import_CountCreate", c.ToCreate));
        // The known-in-session line appears only when it is non-zero, so a first import never
        // mentions earlier sessions.
        if (c.KnownInSession > 0)
            lines.Add(new UiLine("Import_CountKnown", c.KnownInSession));
        lines.Add(new UiLine("Import_CountAdd", c.ViewpointsToAdd, c.CommentsToAdd, c.ImagesToSend));

        // Topics that are ignored read as warnings, because they will not reach the board at all.
        if (c.IgnoredElsewhere > 0) lines.Add(UiLine.Warn("Import_CountElsewhere", c.IgnoredElsewhere));
        if (c.IgnoredInvalid > 0) lines.Add(UiLine.Warn("Import_CountInvalid", c.IgnoredInvalid));

        // Empty comments and replaced dates are plain lines, since the rest of the topic still
        // imports.
        if (c.EmptyComments > 0) lines.Add(new UiLine("Import_CountEmptyComments", c.EmptyComments));
        if (c.DatesReplaced > 0) lines.Add(new UiLine("Import_CountDates", c.DatesReplaced));
        if (c.AssigneesUnmatched > 0) lines.Add(UiLine.Warn("Import_CountAssignees", c.AssigneesUnmatched));

        return lines;
    }

    /// <summary>
    /// The archive's notices and the plan's together, grouped. The archive's must never replace
    /// the plan's: a file that did not read right can still import, and nothing in it may be
    /// shown as a clean import.
    /// </summary>
    public static IReadOnlyList<UiLine> NotStored(BcfArchive archive, BcfImportPlan plan)
    {
        // Element-name lines come before the counted sentences, ordered by count with the most
        // frequent first; ties are ordered by name, so the output is stable.
        var lines = new List<UiLine>();

        // The element names the archive recorded. Group by the key, one line each with its count.
        var byName = archive.Notices
            .Where(n => n.Kind == BcfNoticeKind.MissingReference && ElementName(n).Length > 0)
            .GroupBy(n => ElementName(n), StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal);
        foreach (var g in byName)
            lines.Add(new UiLine("Import_PairLine", g.Key, g.Count()));

        // Everything else is one counted sentence per kind. Collect then emit in a fixed order
        // so two imports of the same file say the same thing in the same order.
        var pairs = new List<KeyValuePair<string, string>>();
        foreach (var n in archive.Notices)
        {
            // A missing reference with no element name could not join a name group, so it is
            // counted under "other" and is not dropped.
            if (n.Kind != BcfNoticeKind.MissingReference)
                pairs.Add(SentenceOf(n));
            else if (ElementName(n).Length == 0)
                pairs.Add(Pair("Import_NoticeOther", ""));
        }
        // The plan's notices are added after the archive's and to the same groups, so one sentence
        // counts both sources.
        foreach (var n in plan.Notices)
            pairs.Add(SentenceOf(n));

        foreach (var sentence in SentenceOrder)
        {
            // Within a group the names keep the order in which the notices arrived.
            var inGroup = pairs.Where(p => p.Key == sentence).Select(p => p.Value).ToList();
            if (inGroup.Count > 0)
                lines.Add(UiLine.Warn(sentence, Listing(inGroup)));
        }
        return lines;
    }

    /// <summary>
    /// Why the start button is off, or nothing. One answer, so every control that depends on
    /// it reads the same rule.
    /// </summary>
    /// <returns>
    /// The key of the sentence to show, or null when importing may start.
    /// </returns>
    public static string? StartRefusalKey(ImportMappingTable mapping, BcfImportPlan plan)
    {
        // A mapping that cannot import is checked first, so its reason wins even when the plan has
        // work.
        if (!mapping.CanImport)
            return "Import_ErrNoOpenStatus";
        // A plan with no new rows may still start when a difference would change the topic;
        // otherwise nothing would happen.
        if (!plan.HasWork && !plan.Differences.Any(IsReasonToStart))
            return "Import_NothingNew";
        return null;
    }

    /// <summary>
    /// Whether a header difference is enough on its own to start an import: an applicable one,
    /// or one in the title or description.
    /// </summary>
    public static bool IsReasonToStart(HeaderDifference difference)
    {
        // A null difference never counts as a reason to start.
        if (difference is null) return false;
        return difference.IsApplicable
               || difference.Field == DifferenceField.Title
               || difference.Field == DifferenceField.Description;
    }

    /// <summary>
    /// Detail takes precedence over Where; both empty gives "", which NotStored treats as having no
    /// name.
    /// </summary>
    private static string ElementName(BcfArchiveNotice n) =>
        !string.IsNullOrEmpty(n.Detail) ? n.Detail! : (n.Where ?? "");

    /// <summary>
    /// A null name becomes "", which Listing counts but does not show.
    /// </summary>
    private static KeyValuePair<string, string> Pair(string key, string name) =>
        new(key, name ?? "");

    private static string Either(string? first, string? second) =>
        !string.IsNullOrEmpty(first) ? first! : (second ?? "");

    /// <summary>
    /// Kinds this switch does not name fall back to the unreadable sentence, so every notice is
    /// still counted somewhere.
    /// </summary>
    private static KeyValuePair<string, string> SentenceOf(BcfArchiveNotice n) => n.Kind switch
    {
        BcfNoticeKind.UnstoredFile      => Pair("Import_NoticeFiles", Either(n.Detail, n.Where)),
        BcfNoticeKind.UnsafeEntryName
        or BcfNoticeKind.DuplicateEntry => Pair("Import_NoticeFiles", n.Where),
        BcfNoticeKind.UnreadableEntry   => Pair("Import_NoticeUnreadable", n.Where),
        BcfNoticeKind.MissingReference  => Pair("Import_NoticeMissing", Either(n.Detail, n.Where)),
        BcfNoticeKind.ReferenceOutsideFolder
            => Pair("Import_NoticeOutside", Either(n.Detail, n.Where)),
        BcfNoticeKind.UnsupportedImage  => Pair("Import_NoticeImages", n.Where),
        BcfNoticeKind.UnreadableCamera  => Pair("Import_NoticeCameras", n.Where),
        BcfNoticeKind.UnreadableClippingPlane =>
                                           Pair("Import_NoticePlanes", n.Where),
        BcfNoticeKind.ViewpointWithoutGuid =>
                                           Pair("Import_NoticeViewpoints", n.Where),
        BcfNoticeKind.Skipped           => Pair(SkippedSentence(n.Detail), n.Where),
        BcfNoticeKind.TextCut           => Pair("Import_NoticeTextCut", Either(n.Detail, n.Where)),
        _                               => Pair("Import_NoticeUnreadable", n.Where)
    };

    /// <summary>
    /// Plan notices are named by topic title, so several problems in one topic show that title once
    /// after Listing removes duplicates.
    /// </summary>
    private static KeyValuePair<string, string> SentenceOf(PlanNotice n) => n.Kind switch
    {
        PlanNoticeKind.ViewpointBadGuid
            or PlanNoticeKind.DuplicateViewpoint
            or PlanNoticeKind.EmptyViewpoint =>
            Pair("Import_NoticeViewpoints", n.TopicTitle),
        PlanNoticeKind.CommentBadGuid
            or PlanNoticeKind.DuplicateComment =>
            Pair("Import_NoticeComments", n.TopicTitle),
        PlanNoticeKind.DueDateUnreadable  => Pair("Import_NoticeDueDates", n.TopicTitle),
        PlanNoticeKind.ComponentsTooMany  => Pair("Import_NoticeComponents", n.TopicTitle),
        PlanNoticeKind.ClippingPlanesTooMany =>
                                             Pair("Import_NoticePlanes", n.TopicTitle),
        PlanNoticeKind.ImageTooLarge
            or PlanNoticeKind.ImageTooManyPixels => Pair("Import_NoticeOversized", n.TopicTitle),
        PlanNoticeKind.CitationLost       => Pair("Import_NoticeCitationLost", n.TopicTitle),
        _                                 => Pair("Import_NoticeUnreadable", n.TopicTitle)
    };

    /// <summary>
    /// The sentence for a skipped item, by the kind of item recorded with it. Anything this
    /// table does not know reads as unreadable.
    /// </summary>
    private static string SkippedSentence(string? token) => token switch
    {
        "comment_without_guid"      => "Import_NoticeSkippedComments",
        "component_without_identity" => "Import_NoticeSkippedComponents",
        "colouring_without_target"  => "Import_NoticeSkippedColouring",
        _                           => "Import_NoticeUnreadable"
    };

    /// <summary>
    /// Count, then names: at most three of them, each cut to the line budget. The count is the
    /// whole count -- the cap is on the names, not on what is said about them.
    /// </summary>
    private static UiLine Listing(IReadOnlyList<string> names)
    {
        // The count is taken before empty and repeated names are removed, so three notices on one
        // topic read as "3 (Title)".
        var count = names.Count.ToString(CultureInfo.InvariantCulture);
        var clean = names.Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // When no name survives, only the bare count is shown, with no empty brackets.
        if (clean.Count == 0) return UiLine.Bounded(count);

        var shown = string.Join(", ",
            clean.Take(NamesShown).Select(n => ImportTextLimits.Shown(n, ImportTextLimits.ListedName)));
        // For example, five distinct names show three of them, then "… +2".
        var rest = clean.Count - NamesShown;
        if (rest > 0)
            shown += ", " + Ellipsis + " +" + rest.ToString(CultureInfo.InvariantCulture);
        return UiLine.Bounded(count + " (" + shown + ")");
    }

    /// <summary>The order the notice sentences appear in. Fixed, so the same file always reads alike.</summary>
    private static readonly string[] SentenceOrder =
    {
        "Import_NoticeFiles",
        "Import_NoticeUnreadable",
        "Import_NoticeMissing",
        "Import_NoticeOutside",
        "Import_NoticeImages",
        "Import_NoticeOversized",
        "Import_NoticeCameras",
        "Import_NoticePlanes",
        "Import_NoticeViewpoints",
        "Import_NoticeComponents",
        "Import_NoticeComments",
        "Import_NoticeDueDates",
        "Import_NoticeSkippedComments",
        "Import_NoticeSkippedComponents",
        "Import_NoticeSkippedColouring",
        "Import_NoticeCitationLost",
        "Import_NoticeTextCut",
        "Import_NoticeOther"
    };
}
