/*
 * Holds the import workbench's resource keys as string constants, grouped by the stage that shows
 * them: choosing and rejecting a file, the preview, the status, priority and type mapping, the run
 * and its report, the footer, the review step, and the runner's own failures. Each value is the
 * constant's own name behind an "Import_" prefix. Because class member names are unique, the
 * values are unique too. All collects every declared constant into one list, so callers that look
 * text up and the resource check share one set of keys.
 */
using System.Collections.Generic;

namespace Production.Services.Data.Bcfzip
{
    /// <summary>
    /// The resource keys of the BCF import workbench -- the one place they exist as literals.
    /// <see cref="All"/> is what the resource test walks against the resource files.
    /// </summary>
    public static class ImportKeys
    {
        // -- the workbench screen ---------------------------------------------------------------
        public const string DropTitle = "Import_DropTitle";
        /// <summary>
        /// These are const, so the compiler copies each value into every assembly that references
        /// it. Changing a value means rebuilding those callers and renaming the matching resource
        /// entry; otherwise the key and the entry no longer agree.
        /// </summary>
        public const string DropHint = "Import_DropHint";
        public const string Browse = "Import_Browse";
        public const string FileFilter = "Import_FileFilter";
        public const string FileChosen = "Import_FileChosen";
        public const string RemoveFile = "Import_RemoveFile";
        public const string IntoSession = "Import_IntoSession";
        public const string IntoSessionTip = "Import_IntoSessionTip";
        public const string NeedsRole = "Import_NeedsRole";
        public const string OrgNotAllowed = "Import_OrgNotAllowed";
        public const string Reading = "Import_Reading";

        /// <summary>
        /// The Err keys are separate from the screen's labels. ErrTooLarge, ErrTooManyEntries,
        /// ErrEntryTooLarge and ErrTotalTooLarge are four distinct keys, each with its own resource
        /// entry, so no two of them share text unless the resource files give them the same words.
        /// </summary>
        public const string ErrFile = "Import_ErrFile";
        public const string ErrNotBcf = "Import_ErrNotBcf";
        public const string ErrTooLarge = "Import_ErrTooLarge";
        public const string ErrTooManyEntries = "Import_ErrTooManyEntries";
        public const string ErrEntryTooLarge = "Import_ErrEntryTooLarge";
        public const string ErrTotalTooLarge = "Import_ErrTotalTooLarge";
        public const string ErrTooManyTopics = "Import_ErrTooManyTopics";
        public const string ErrNoTopics = "Import_ErrNoTopics";
        public const string ErrNoOpenStatus = "Import_ErrNoOpenStatus";
        public const string ErrContext = "Import_ErrContext";

        // -- the preview: counts, and the named lines the upload would not carry ------------------
        public const string PreviewTitle = "Import_PreviewTitle";
        /// <summary>
        /// The Count keys and the Notice keys below each name one resource entry. Adding a new kind
        /// of count or notice means adding a constant here, adding it to All, and adding an entry
        /// in every resource file.
        /// </summary>
        public const string VersionAssumed = "Import_VersionAssumed";
        public const string CountFile = "Import_CountFile";
        public const string CountCreate = "Import_CountCreate";
        public const string CountKnown = "Import_CountKnown";
        public const string CountAdd = "Import_CountAdd";
        public const string CountElsewhere = "Import_CountElsewhere";
        public const string FrameLine = "Import_FrameLine";
        public const string CountInvalid = "Import_CountInvalid";
        public const string CountEmptyComments = "Import_CountEmptyComments";
        public const string CountDates = "Import_CountDates";
        public const string CountAssignees = "Import_CountAssignees";
        public const string NotStoredTitle = "Import_NotStoredTitle";
        public const string PairLine = "Import_PairLine";
        public const string NoticeUnreadable = "Import_NoticeUnreadable";
        public const string NoticeMissing = "Import_NoticeMissing";
        public const string NoticeOutside = "Import_NoticeOutside";
        public const string NoticeImages = "Import_NoticeImages";
        public const string NoticeOversized = "Import_NoticeOversized";
        public const string NoticeCameras = "Import_NoticeCameras";
        public const string NoticePlanes = "Import_NoticePlanes";
        public const string NoticeViewpoints = "Import_NoticeViewpoints";
        public const string NoticeComponents = "Import_NoticeComponents";
        public const string NoticeComments = "Import_NoticeComments";
        public const string NoticeDueDates = "Import_NoticeDueDates";
        public const string NoticeFiles = "Import_NoticeFiles";

        // -- the status / priority / type mapping ------------------------------------------------
        public const string MappingTitle = "Import_MappingTitle";
        /// <summary>
        /// MapStatus, MapPriority and MapType share their names with the three MappingField cases
        /// that the mapping table tells apart. Nothing in this class ties them together, so a new
        /// mapping field needs its key added here by hand.
        /// </summary>
        public const string MapStatus = "Import_MapStatus";
        public const string MapPriority = "Import_MapPriority";
        public const string MapType = "Import_MapType";
        public const string MapInFile = "Import_MapInFile";
        public const string MapHere = "Import_MapHere";
        public const string MapNone = "Import_MapNone";
        public const string MapNotStated = "Import_MapNotStated";
        public const string MapUnknownTip = "Import_MapUnknownTip";
        public const string Start = "Import_Start";
        public const string NothingNew = "Import_NothingNew";

        // -- the run, and the report --------------------------------------------------------------
        public const string Progress = "Import_Progress";
        /// <summary>
        /// StopRun and Stopping are two distinct keys, so the resource files can give the stop
        /// request and the stopping state different wording.
        /// </summary>
        public const string StopRun = "Import_StopRun";
        public const string Stopping = "Import_Stopping";
        public const string ReportTitle = "Import_ReportTitle";
        public const string ReportCreated = "Import_ReportCreated";
        public const string ReportCompleted = "Import_ReportCompleted";
        public const string ReportAdded = "Import_ReportAdded";
        public const string ReportAlready = "Import_ReportAlready";
        public const string ReportIgnored = "Import_ReportIgnored";
        public const string IgnoredElsewhere = "Import_IgnoredElsewhere";
        public const string IgnoredBadGuid = "Import_IgnoredBadGuid";
        public const string IgnoredDuplicate = "Import_IgnoredDuplicate";
        public const string ReportFailures = "Import_ReportFailures";
        /// <summary>
        /// The Fail keys in this group and the later FailRowTooLarge, FailUnexpected, FailLocal,
        /// FailBadValue and FailOther are all separate entries. None is derived from another, so
        /// changing one key's text leaves the others as they were.
        /// </summary>
        public const string FailTooLarge = "Import_FailTooLarge";
        public const string FailFormat = "Import_FailFormat";
        public const string FailConversion = "Import_FailConversion";
        public const string FailMissing = "Import_FailMissing";
        public const string FailStore = "Import_FailStore";
        public const string FailElsewhere = "Import_FailElsewhere";
        public const string FailRow = "Import_FailRow";
        public const string ReportUnmatched = "Import_ReportUnmatched";
        /// <summary>
        /// The Stop keys here and StopNoOpenStatus, StopLocal and StopUnreadable further down
        /// follow the same prefix pattern but are declared in different sections. Searching by the
        /// Stop prefix finds them all; reading one section does not.
        /// </summary>
        public const string StopCancelled = "Import_StopCancelled";
        public const string StopOffline = "Import_StopOffline";
        public const string StopForbidden = "Import_StopForbidden";
        public const string StopRefused = "Import_StopRefused";
        public const string StopAccount = "Import_StopAccount";

        // -- the report footer ---------------------------------------------------------------------
        public const string Replay = "Import_Replay";
        /// <summary>
        /// SessionRemoved and SessionKept are separate keys, and SessionRemovedNotice further down
        /// is a third. All three need their own entries in each resource file.
        /// </summary>
        public const string SessionRemoved = "Import_SessionRemoved";
        public const string SessionKept = "Import_SessionKept";

        // -- the review step: the server's version against the file, before anything is applied ---
        public const string ReviewOpen = "Import_ReviewOpen";
        /// <summary>
        /// DiffTitleField carries a Field suffix where the other Diff keys do not. Its value keeps
        /// the suffix too, so the resource entry has to be named Import_DiffTitleField, not
        /// Import_DiffTitle.
        /// </summary>
        public const string ReviewTitle = "Import_ReviewTitle";
        public const string ReviewHint = "Import_ReviewHint";
        public const string DiffLine = "Import_DiffLine";
        public const string DiffModified = "Import_DiffModified";
        public const string DiffStatus = "Import_DiffStatus";
        public const string DiffPriority = "Import_DiffPriority";
        public const string DiffAssignee = "Import_DiffAssignee";
        public const string DiffDue = "Import_DiffDue";
        public const string DiffTitleField = "Import_DiffTitleField";
        public const string DiffDescription = "Import_DiffDescription";
        public const string DiffInfoOnly = "Import_DiffInfoOnly";
        public const string DiffApply = "Import_DiffApply";
        public const string DiffApplied = "Import_DiffApplied";
        public const string DiffStale = "Import_DiffStale";
        public const string DiffRefused = "Import_DiffRefused";
        public const string DiffFailed = "Import_DiffFailed";
        /// <summary>
        /// The three NoticeSkipped keys and the Fail and Stop keys after them are declared inside
        /// the review section. All lists them on lines of their own after the Diff keys. The order
        /// of All does not change any lookup.
        /// </summary>
        public const string NoticeSkippedComments = "Import_NoticeSkippedComments";
        public const string NoticeSkippedComponents = "Import_NoticeSkippedComponents";
        public const string NoticeSkippedColouring = "Import_NoticeSkippedColouring";
        public const string FailRowTooLarge = "Import_FailRowTooLarge";
        public const string FailUnexpected = "Import_FailUnexpected";
        public const string FailNotConfirmed = "Import_FailNotConfirmed";
        public const string StopNoOpenStatus = "Import_StopNoOpenStatus";
        public const string FailLocal = "Import_FailLocal";
        public const string FailBadValue = "Import_FailBadValue";
        public const string FailOther = "Import_FailOther";

        // -- the runner's own failure modes, and the record the run writes ----------------------------
        // A run is already going when another is asked for -- the runner keeps one at a time.
        public const string Running = "Import_Running";
        /// <summary>
        /// SessionNotEmpty sits next to Running among the runner's failure keys. Like Running, it
        /// is an ordinary constant with no comment of its own in the resource check; it is covered
        /// only because it appears in All.
        /// </summary>
        public const string SessionNotEmpty = "Import_SessionNotEmpty";
        public const string FailDeferredViewpoint = "Import_FailDeferredViewpoint";
        public const string FailDeferredComment = "Import_FailDeferredComment";
        /// <summary>
        /// FailImageOrphan and FailImagePixels are two keys, not one shared image failure, so each
        /// can carry its own wording.
        /// </summary>
        public const string FailImageOrphan = "Import_FailImageOrphan";
        public const string FailImagePixels = "Import_FailImagePixels";
        public const string FailLineKind = "Import_FailLineKind";
        // A report line's noun, so one kind of thing reads one way everywhere.
        public const string KindTopic = "Import_KindTopic";
        /// <summary>
        /// The four Kind keys, KindTopic, KindViewpoint, KindComment and KindImage, are plain
        /// constants like the rest. They are listed together in All on one line, so a fifth noun is
        /// easy to add in both places.
        /// </summary>
        public const string KindViewpoint = "Import_KindViewpoint";
        public const string KindComment = "Import_KindComment";
        public const string KindImage = "Import_KindImage";
        /// <summary>
        /// NoticeTextCut, NoticeCitationLost and NoticeOther follow the Notice prefix of the
        /// preview section but are declared here. Anyone collecting the notice keys must look in
        /// both places.
        /// </summary>
        public const string NoticeTextCut = "Import_NoticeTextCut";
        public const string NoticeCitationLost = "Import_NoticeCitationLost";
        public const string NoticeOther = "Import_NoticeOther";
        public const string StopLocal = "Import_StopLocal";
        /// <summary>
        /// ErrLocal is the only Err key outside the error group near the top. It differs from
        /// StopLocal and FailLocal only by its prefix, so the three must not be confused when
        /// wiring a message.
        /// </summary>
        public const string ErrLocal = "Import_ErrLocal";
        public const string SessionRemovedNotice = "Import_SessionRemovedNotice";
        /// <summary>
        /// A new key must also be appended to All. A constant left out of All is outside the set
        /// the resource check walks, so a missing resource entry for it would not be caught there.
        /// The trailing comma in All is allowed by collection expressions, so a key can be appended
        /// without editing the previous line.
        /// </summary>
        public const string StopUnreadable = "Import_StopUnreadable";

        /// <summary>Every key the workbench reads -- what the resource test walks.</summary>
        public static readonly IReadOnlyList<string> All =
        [
            DropTitle, DropHint, Browse, FileFilter, FileChosen, RemoveFile,
            IntoSession, IntoSessionTip, NeedsRole, OrgNotAllowed, Reading,
            ErrFile, ErrNotBcf, ErrTooLarge, ErrTooManyEntries, ErrEntryTooLarge, ErrTotalTooLarge,
            ErrTooManyTopics, ErrNoTopics, ErrNoOpenStatus, ErrContext,
            PreviewTitle, VersionAssumed,
            CountFile, CountCreate, CountKnown, CountAdd, CountElsewhere, FrameLine, CountInvalid,
            CountEmptyComments, CountDates, CountAssignees, NotStoredTitle, PairLine,
            NoticeUnreadable, NoticeMissing, NoticeOutside, NoticeImages, NoticeOversized, NoticeCameras,
            NoticePlanes, NoticeViewpoints, NoticeComponents, NoticeComments, NoticeDueDates,
            NoticeFiles,
            MappingTitle, MapStatus, MapPriority, MapType, MapInFile, MapHere, MapNone, MapNotStated,
            MapUnknownTip, Start, NothingNew,
            Progress, StopRun, Stopping, ReportTitle, ReportCreated, ReportCompleted, ReportAdded,
            ReportAlready, ReportIgnored, IgnoredElsewhere, IgnoredBadGuid, IgnoredDuplicate,
            ReportFailures, FailTooLarge, FailFormat, FailConversion, FailMissing, FailStore,
            FailElsewhere, FailRow, ReportUnmatched, StopCancelled, StopOffline, StopForbidden, StopRefused,
            StopAccount,
            Replay, SessionRemoved, SessionKept,
            ReviewOpen, ReviewTitle, ReviewHint, DiffLine, DiffModified, DiffStatus, DiffPriority, DiffAssignee,
            DiffDue, DiffTitleField, DiffDescription, DiffInfoOnly, DiffApply, DiffApplied, DiffStale, DiffRefused,
            DiffFailed,
            NoticeSkippedComments, NoticeSkippedComponents, NoticeSkippedColouring,
            FailRowTooLarge, FailUnexpected, FailNotConfirmed, StopNoOpenStatus, FailLocal, FailBadValue, FailOther,
            Running, SessionNotEmpty,
            FailDeferredViewpoint, FailDeferredComment, FailImageOrphan, FailImagePixels, FailLineKind,
            KindTopic, KindViewpoint, KindComment, KindImage,
            NoticeTextCut, NoticeCitationLost, NoticeOther, StopLocal, ErrLocal,
            SessionRemovedNotice, StopUnreadable,
        ];
    }
}
