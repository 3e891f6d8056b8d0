/*
 * Tests LocalizationService, its Localizer and UiSettingsStore. These hold process-wide state: the
 * current language, the events raised on a change, and the saved choice in a per-user settings
 * file. Each test gets a new class instance. The constructor points XDG_CONFIG_HOME at a new
 * scratch folder and records the language and saved choice, and Dispose puts them back. The tests
 * cover lookup with unknown-key echo, notifications only on a real change, how Initialize picks
 * between Revit's language and a saved choice, a write under a held lock, and checks over the
 * embedded tables: matching keys, filter texts and placeholder counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Lordador.UI.Helpers;

namespace Lordador.Tests.Shared;

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other, so no test
/// elsewhere sees the language or the environment variable change mid-run.
/// </summary>
[CollectionDefinition("LocalizationState", DisableParallelization = true)]
public sealed class LocalizationStateCollection { }

/// <summary>
/// LocalizationService is process-wide state (and saves the choice in the per-user settings), so
/// these tests run alone and put the language and the saved choice back afterwards.
/// </summary>
[Collection("LocalizationState")]
public sealed class LocalizationTests : IDisposable
{
    // On Linux the per-user settings file follows XDG_CONFIG_HOME: point it at a scratch folder
    // (safe here, the collection runs alone).
    private readonly string _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// Created per test instance, so each test writes its settings into an empty folder.
    /// </summary>
    private readonly string _scratch = Directory.CreateTempSubdirectory("lordador-l10n-").FullName;
    private readonly string _savedChoice;
    private readonly string _code;

    public LocalizationTests()
    {
        // Set before the first settings read, so every Get and Set in the test goes to the scratch
        // folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _scratch);
        // Both values are read after the redirect, and they are what Dispose writes back.
        _savedChoice = UiSettingsStore.Get("language");
        _code = LocalizationService.GetCurrentCode();
    }

    /// <summary>
    /// Apply runs first because it also saves the choice. Set then writes back the choice read at
    /// the start, the variable is restored, and the scratch folder is deleted with any failure
    /// ignored.
    /// </summary>
    public void Dispose()
    {
        LocalizationService.Apply(_code);
        UiSettingsStore.Set("language", _savedChoice);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
        try { Directory.Delete(_scratch, true); } catch { }
    }

    [Fact]
    public void GetString_reads_the_table_of_the_current_language_and_echoes_unknown_keys()
    {
        LocalizationService.Apply("en");
        // Checked in English, with Suite_ModuleFailed keeping its {0} placeholder as plain text.
        Assert.Equal("Yes", LocalizationService.GetString("Dialog_Yes"));
        Assert.Equal("The {0} module could not start and has been disabled.",
            LocalizationService.GetString("Suite_ModuleFailed"));
        // A key with no text comes back as the key itself.
        Assert.Equal("No_Such_Key", LocalizationService.GetString("No_Such_Key"));

        LocalizationService.Apply("fr");
        Assert.Equal("fr", LocalizationService.GetCurrentCode());
        Assert.Equal("Oui", LocalizationService.GetString("Dialog_Yes"));
        // The Localizer indexer reads the same current table as GetString.
        Assert.Equal("Oui", Localizer.Instance["Dialog_Yes"]);
        Assert.Equal("Le module {0} n'a pas pu démarrer et a été désactivé.",
            LocalizationService.GetString("Suite_ModuleFailed"));
    }

    [Fact]
    public void Apply_raises_CultureChanged_and_Localizer_indexer_change_only_on_a_real_change()
    {
        LocalizationService.Apply("en");
        int cultureChanged = 0;
        var changedProps = new List<string>();
        EventHandler onCulture = (_, _) => cultureChanged++;
        PropertyChangedEventHandler onProp = (_, e) => changedProps.Add(e.PropertyName);
        LocalizationService.CultureChanged += onCulture;
        Localizer.Instance.PropertyChanged += onProp;
        try
        {
            // Only this first call changes the language.
            LocalizationService.Apply("fr");
            LocalizationService.Apply("fr");      // same language: nothing
            // Without a table for xx, the call is dropped and fr stays current, as checked below.
            LocalizationService.Apply("xx");      // no table: ignored
        }
        finally
        {
            // Handlers are removed in finally so that later tests do not add to these counts.
            LocalizationService.CultureChanged -= onCulture;
            Localizer.Instance.PropertyChanged -= onProp;
        }

        Assert.Equal(1, cultureChanged);
        // A single notification under the indexer's name Item[] covers every key read through
        // Localizer.
        Assert.Equal(new[] { "Item[]" }, changedProps);
        Assert.Equal("fr", LocalizationService.GetCurrentLanguage().Code);
        // Apply also stores the new language as the saved choice.
        Assert.Equal("fr", UiSettingsStore.Get("language"));
    }

    [Theory]
    [InlineData("English_USA", "en")]   // Revit's LanguageType name
    [InlineData("fr-FR", "fr")]         // a culture code
    public void Initialize_maps_Revit_language_names_when_the_user_saved_no_choice(string revitLanguage, string expected)
    {
        // Starts from the other language, so a pass shows that Initialize made the switch.
        LocalizationService.Apply(expected == "en" ? "fr" : "en");
        UiSettingsStore.Set("language", "");
        // Revit's LanguageType name English_USA and the culture code fr-FR each reduce to a
        // two-letter code.
        LocalizationService.Initialize(revitLanguage);
        Assert.Equal(expected, LocalizationService.GetCurrentCode());

        // A later call without a language (a module starting) keeps it.
        LocalizationService.Initialize();
        Assert.Equal(expected, LocalizationService.GetCurrentCode());
    }

    [Fact]
    public void Initialize_prefers_the_saved_choice_over_Revit_language()
    {
        UiSettingsStore.Set("language", "fr");
        LocalizationService.Initialize("English_USA");
        // The saved fr wins even though Revit reports English.
        Assert.Equal("fr", LocalizationService.GetCurrentCode());
    }

    [Fact]
    public void Set_while_the_settings_file_cannot_be_read_keeps_the_other_settings()
    {
        // Writing theme first creates the settings file at the path below and gives it a value
        // that must survive.
        UiSettingsStore.Set("theme", "light");
        string path = Path.Combine(_scratch, "Lordador", "ui-settings.json");
        // FileShare.None holds the file, so the Set inside can neither read nor replace it.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))   // another process holds it
            UiSettingsStore.Set("language", "fr");

        // The theme is still there after the write that could not read the file.
        Assert.Equal("light", UiSettingsStore.Get("theme"));
    }

    /// <summary>The keys that go to FileDialog.Filter, which throws on a text without "description|pattern" pairs.</summary>
    private static readonly string[] FilterKeys =
    {
        "Inv_FileFilter", "Import_FileFilter", "Org_ImportFileFilter", "Comm_Publish_PickRfaFilter",
        "Comm_Publish_PickImageFilter", "Publish_PickImageFilter", "Bcf_ImportFilter",
    };

    /// <summary>Each key the code formats, by the number of arguments its call passes.</summary>
    private static readonly Dictionary<int, string[]> FormattedKeys = new()
    {
        [1] = new[]
        {
            "Account_InvitedProjects", "Account_MembersCount", "Account_NoAccessProduct", "Account_NoSynthesisTeam",
            "Account_RoleYou", "Account_SynthesisTeamOf", "Asset_RenderCap", "BcfNew_FirstTopic", "Bcf_AttachmentOpenFailed",
            "Bcf_BreadcrumbTopics", "Bcf_CreatedWithoutCapture", "Bcf_EventCreated", "Bcf_EventImported", "Bcf_ExternalAuthor",
            "Bcf_ImportAbandonedTopicChanged", "Bcf_ImportFailed", "Bcf_ImportNotAnImageNamed", "Bcf_ImportUnreadable",
            "Bcf_IssuesCount", "Bcf_MessagesCount", "Bcf_ShowFailedUnexpected", "Bcf_ShowNoteClippingBox",
            "Bcf_ShowNoteClippingNotBox", "Bcf_ShowNoteDrawingViewMissing", "Bcf_ShowNoteFrameUnreadable",
            "Bcf_ShowNoteSelection", "Bcf_ShowNoteViewNotActivatable", "Bcf_Synced", "Bcf_ViewpointChip2D",
            "Bcf_ViewpointElements", "Browse_PF_NotScanned", "Browse_PF_ScanFailed", "Browse_PF_Stale", "Browse_ResultsCount",
            "Cloud_Ago_Days", "Cloud_Ago_Hours", "Cloud_Ago_Minutes", "Cloud_Ago_Weeks", "Cloud_CommentsCount",
            "Cloud_CopyNotSaved", "Cloud_DocSaveFailed", "Cloud_Helpful", "Cloud_LoadedCopyFailed", "Cloud_RatingsCount",
            "Cloud_ReplyingTo", "Cloud_RevitVersion", "Cloud_SaveFailed", "Cloud_SavedTo", "Cloud_TestedIn", "Comm_Cr_Count",
            "Comm_Cr_CountMore", "Comm_Cr_JoinedSince", "Comm_Dash_ChartTotalFmt", "Comm_Dash_MyVersionsTitleFmt",
            "Comm_Dash_UnansweredFmt", "Comm_Manage_Confirm_CancelSubmissionBodyDelete",
            "Comm_Manage_Confirm_CancelSubmissionBodyRevert", "Comm_Manage_Confirm_DeleteBody",
            "Comm_Manage_Confirm_DeleteBodyNeverOnline", "Comm_Manage_Confirm_DeletePermanentlyBody",
            "Comm_Manage_Confirm_WithdrawBody", "Comm_Manage_History_DecidedOn", "Comm_Manage_History_SubmittedOn",
            "Comm_Manage_Msg_UpdatePending", "Comm_Manage_Msg_UpdateRejectedLiveNote", "Comm_Manage_RowRevit",
            "Comm_Notif_Approved", "Comm_Notif_CreatorFamily", "Comm_Notif_UpdateApproved", "Comm_Publish_Check_Images",
            "Comm_Publish_Check_SizeOk", "Comm_Publish_Check_SizeTooLarge", "Comm_Publish_Check_YearDeclared",
            "Comm_Publish_Check_YearFromFile", "Comm_Publish_Check_YearSaved", "Comm_Publish_Check_YearSet",
            "Comm_Publish_DoneBody", "Comm_Publish_DoneCancelledBody", "Comm_Publish_DoneTextBody",
            "Comm_Publish_DoneTextBodyOffline", "Comm_Publish_LocalChanged", "Comm_Publish_LocalMissing",
            "Comm_Publish_Source_FromDocumentNamed", "Comm_Publish_Source_Types", "Comm_StatusCounts", "Dash_AB_FoldersSub",
            "Dash_AB_IndexedSub", "Dash_AB_TotalSizeSub", "Dash_IF_LoadedSub", "Dash_IF_PlacedSub", "Dash_IF_TypesSub",
            "Dash_IF_UnusedSub", "Dash_KpiTotalCount", "Dash_QaAlertCount", "Detail_InstancesValue", "Detail_LotsCount_Many",
            "Detail_LotsCount_One", "Detail_MembersCount_Many", "Detail_MembersCount_One", "Dl_OpenFolderFailed", "Dup_Copies",
            "Export_Success", "Fam_Notice_Body", "Fam_Notice_Missing", "Filter_MoreOthers", "Hist_AssigneeChanged",
            "Hist_AttachmentAdded", "Hist_DueDateChanged", "Hist_PriorityChanged", "Hist_StatusChanged", "Hist_TitleChanged",
            "Hist_TopicTypeChanged", "Home_DaysAgo", "Import_CountAssignees", "Import_CountCreate", "Import_CountDates",
            "Import_CountElsewhere", "Import_CountEmptyComments", "Import_CountInvalid", "Import_CountKnown",
            "Import_ErrTooManyEntries", "Import_ErrTotalTooLarge", "Import_FailRow", "Import_FrameLine", "Import_NoticeCameras",
            "Import_NoticeCitationLost", "Import_NoticeComments", "Import_NoticeComponents", "Import_NoticeDueDates",
            "Import_NoticeFiles", "Import_NoticeImages", "Import_NoticeMissing", "Import_NoticeOther", "Import_NoticeOutside",
            "Import_NoticeOversized", "Import_NoticePlanes", "Import_NoticeSkippedColouring", "Import_NoticeSkippedComments",
            "Import_NoticeSkippedComponents", "Import_NoticeTextCut", "Import_NoticeUnreadable", "Import_NoticeViewpoints",
            "Import_ReportAlready", "Import_ReportCompleted", "Import_ReportCreated", "Import_ReportFailures",
            "Import_ReportIgnored", "Import_ReportUnmatched", "Import_ReviewOpen", "Jnl_LoadedCount", "Jnl_ReservationChip",
            "Lib_DeleteFolder_DeleteFamiliesN", "Lib_DeleteFolder_Heading", "Lib_DeleteFolder_IntroMany",
            "License_TrialDaysLeft", "Manage_Org_MyFamiliesCount", "Mdl_Document", "Mdl_Duplicate", "Mdl_Err_Generic",
            "Mdl_FolderNotWritable", "Mdl_FolderRejected", "Mdl_Light_NBehind", "Mdl_Light_NChanged", "Mdl_Note_LinkReloaded",
            "Mdl_Note_ManifestNotSaved", "Mdl_Note_ReloadSkippedForeign", "Mdl_Note_UnloadDeclinedForeign",
            "Mdl_Note_UnloadedNotReloaded", "Mdl_Recap_Cancelled", "Mdl_Recap_OriginFallback", "Mdl_Replace_By",
            "Mdl_Tip_NoneEligible", "Mdl_UnpublishedChanges", "MfgW_ChipCompatible", "MfgW_Downloading",
            "MfgW_ManufacturersCount", "MfgW_NewCount", "MfgW_NotifNewFamily", "MfgW_NotifRepliedOn", "MfgW_PartnerSince",
            "Mfg_FamiliesCount", "Msg_DuplicateNumber", "Msg_ErrorCreateProject", "Msg_ErrorLoadProject",
            "Msg_ErrorRefreshProject", "Msg_OverwriteRfa_Body", "Msg_ToLibraryDone_Body", "Notif_AssignedToYou",
            "Notif_CommentAdded", "Notif_Mentioned", "Notif_NewFamilies", "Notif_Reminder", "Notif_TopicCreated",
            "Notif_TopicResolved", "Notif_ViewpointAdded", "Org_DeleteFamilyMsg", "Org_DeleteSelectedMsg", "Org_HeaderMeta",
            "Org_ImportDoneBody", "Org_ImportPartialMore", "Org_NFamilies", "Org_NSelected", "Org_PurgeAllMsg",
            "Org_PurgeOneMsg", "Org_Suspended_Message", "Org_TrashCount", "Own_Ask_Yes", "PF_Overwrite_Message",
            "Pointage_Field_EnumOption", "Pointage_Field_FutureDate", "Pointage_Field_OutOfRange", "Pointage_Field_Required",
            "Pointage_Field_TooFewImages", "Pointage_Field_UnknownType", "Pointage_FieldsDroppedConfirm",
            "Pointage_FormFromCache", "Pointage_MissingCount", "Pointage_ProjectCount", "Pointage_ProjectCountOne",
            "Pointage_ShotMissingNamed", "Pointage_ShotOrgMismatch", "Pointage_ShotTooLargeNamed",
            "Pointage_ShotUnreadableNamed", "Pointage_ShotUploadFailedNamed", "Pointage_ShotsOverLimit_Tip",
            "ProdStat_AgeScope", "ProdStat_Days", "ProdStat_DaysShort", "ProdStat_Percent", "ProdStat_PriorityHeader",
            "ProdStat_ProgressScope", "ProdStat_ThisWeek", "Prod_OfflineSnapshot", "Proj_AgoDays", "Proj_AgoHours",
            "Proj_AgoMinutes", "Proj_BcfCount", "Proj_FilterAll", "Proj_MetaWithChildrenNoData", "Proj_OpenCount",
            "Proj_Subtitle", "Proj_TopicsCount", "Publish_MsgFailed", "Publish_SuccessBodyOrg", "Publish_SuccessBodyPending",
            "Purge_Confirm", "Purge_TypePlural", "Purge_TypeSingular", "Reload_Failed", "Reload_Skipped", "Reload_Summary",
            "Report_Title", "Req_Link_EmptyLot", "Sentinel_OrphanMsg", "Sub_Asset_Sources", "Suite_ModuleFailed",
            "SynErr_Generic", "Sync_DupBlocked_AbsentMany", "Sync_Dup_More", "Sync_LotAutoFilled", "Sync_Note_DupElsewhere",
            "Sync_Note_LockedNoMotif", "Sync_ReadoptedByUniqueId", "Sync_Recap_ReferenceTruncated", "Update_BalloonTitle"
        },
        [2] = new[]
        {
            "Ann_SaveTooLarge", "Bcf_CaptureFailedTooLarge", "Bcf_ImportSummary", "Bcf_ShowNoteFrameConverted",
            "Bcf_ShowNoteSelectionMissing", "Bind_MismatchBody", "Browse_ShowMoreCards", "Comm_Dash_ChartHoverFmt",
            "Comm_Dash_FeedbackRating", "Comm_Manage_Msg_Published", "Comm_Notif_Rejected", "Detail_VersionMismatch_Body",
            "Error_RvtVersionTooHighMsg", "Import_DiffModified", "Import_ErrEntryTooLarge", "Import_ErrTooLarge",
            "Import_ErrTooManyTopics", "Import_PairLine", "Install_Duplicate_Body", "License_StatusWithExpiry",
            "Mdl_MyLot_Never", "Mdl_Note_ReloadFailed", "Mdl_Progress_Bytes", "Mdl_Recap_Line", "MfgW_HeaderCounts",
            "MfgW_HeaderCountsBrands", "MfgW_StatusCounts", "Notif_CommentReplied", "Notif_StatusChanged", "Org_ConflictMsg",
            "Org_ImportCancelled", "Org_ImportFolderMsg", "Org_ImportNoSpace", "Org_ImportPartial", "Own_Ask_Body",
            "Own_Claim_Body", "Pointage_ShotsOverLimit", "Pointage_TodaySummary", "Pointage_TodaySummaryOne",
            "ProdStat_ReviewPill", "Proj_Meta", "Proj_OrgSub", "Publish_SuccessBodyOrgNamed", "Purge_SelectedCount",
            "Site_Viewer_Position", "Status_Counts_Asset", "Status_Counts_Internal", "Status_Counts_Project",
            "Sync_DupBlocked_Line", "Sync_ModelReminder_Never", "Sync_Note_GeometryForeignAuthor", "Sync_Note_SynLotUnavailable"
        },
        [3] = new[]
        {
            "BcfNew_Breadcrumb", "Bcf_ImportTooLarge", "Comm_Dash_Advice", "Comm_Publish_SendingFile", "Import_CountAdd",
            "Import_FailLineKind", "Import_FileChosen", "Import_ReportAdded", "Mdl_MyLot_UpToDate", "Mdl_Progress_Item",
            "Org_BulkDownloadFailed", "Org_DeleteFolderMsg", "Proj_MetaWithChildren", "Proj_SelectedMeta"
        },
        [4] = new[]
        {
            "BcfTopicNew_Breadcrumb", "Import_CountFile", "Import_DiffLine", "Import_Progress", "Mdl_MyLot_Changed",
            "ProdStat_Subtitle"
        },
        [5] = new[]
        {
            "Sync_ModelReminder_Changed"
        },
        [6] = new[]
        {
            "Mdl_Recap_Summary"
        },
    };

    /// <summary>
    /// Loads the embedded JSON table for a code such as en or fr as a key-to-text dictionary.
    /// </summary>
    private static Dictionary<string, string> Table(string code)
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream("Lordador.UI.Localization.Strings." + code + ".json");
        return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(new StreamReader(stream!).ReadToEnd())!;
    }

    [Theory]
    [InlineData("en")]
    [InlineData("fr")]
    public void Every_key_has_a_text_and_filters_and_formats_fit_their_calls(string code)
    {
        // Both tables must hold the same keys; sorting makes their order in the files irrelevant.
        Assert.Equal(Table("en").Keys.OrderBy(k => k), Table(code).Keys.OrderBy(k => k));
        // From here on, GetString reads the language under test.
        LocalizationService.Apply(code);

        // A filter splits on '|' into description and pattern pairs. The part count must be even,
        // no part may be blank, and each pattern, split on ';', must start with '*.'. For
        // 'Images|*.png;*.jpg' the parts are Images and *.png;*.jpg, which passes.
        // 'Images|*.png|All' has three parts and fails.
        static bool IsFilter(string text)
        {
            var parts = text.Split('|');
            return parts.Length % 2 == 0 && parts.All(p => p.Trim().Length > 0)
                && parts.Where((_, i) => i % 2 == 1).SelectMany(p => p.Split(';')).All(p => p.StartsWith("*."));
        }
        // Collecting the failing keys makes the assertion report each one by name.
        Assert.Empty(FilterKeys.Where(key => !IsFilter(LocalizationService.GetString(key))));
        // The Project Families filter puts this text before its own " (*.*)|*.*".
        Assert.DoesNotContain("|", LocalizationService.GetString("Filter_All"));

        // Formats the text with the given arguments. A placeholder index beyond them throws
        // FormatException and fails. A placeholder left out fails because its argument is missing
        // from the result. With two arguments, '{0} of {1}' gives '<arg0> of <arg1>' and fits,
        // '{0}' lacks <arg1>, and '{2}' throws.
        static bool Fits(string text, object[] args)
        {
            try { var shown = string.Format(text, args); return args.All(arg => shown.Contains((string)arg)); }
            catch (FormatException) { return false; }
        }
        // Each group is checked with as many arguments as the calls to its keys pass.
        foreach (var (count, keys) in FormattedKeys)
        {
            // Distinct markers <arg0>, <arg1> and so on let Contains tell which arguments reached
            // the text.
            var args = Enumerable.Range(0, count).Select(i => (object)("<arg" + i + ">")).ToArray();
            Assert.Empty(keys.Where(key => !Fits(LocalizationService.GetString(key), args)));
        }
    }
}
