/*
 * Runs the publish dialog for a family, which goes either to Community through a staged, resumable
 * upload or to an organization library through one API call. The factories fix Mode and the first
 * Stage. From then on every field edit goes through OnFormEdited into Recompute, which rebuilds a
 * CommunityPublishForm snapshot, validates it, sets CanPublish and refreshes the checks and
 * footer. A Community send may first patch the text details, then checks and stages the files,
 * starts a submission, saves a manifest to the store and hands it to CommunityUploader. Progress
 * comes back through ProgressRelay and the dispatcher, and the outcome decides which buttons show
 * while sending. Generation counters drop stale progress and stale Revit-year reads, while
 * _closed, the lifetime token and an account guard stop work after Detach or when the signed-in
 * account changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.Auth.Supabase;
using Lordador.Licensing.Core;
using SmartBrowse.Infrastructure;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Asset;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.Services.Revit;
using SmartBrowse.UI.Helpers;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.Upgrade;
using SmartBrowse.UI.ViewModels.Community;

namespace SmartBrowse.UI.ViewModels.Publish
{
    /// <summary>
    /// ViewModel för <c>PublishDialogWindow</c> — publicering av en familj till
    /// Community (ny familj, ny version, korrigerad version, återupptagen uppladdning)
    /// eller till organisationens bibliotek.
    /// </summary>
    public partial class PublishDialogViewModel : ObservableObject
    {
        /// <summary>
        /// HasLicenceLink and OpenLicence act only when this constant is non-empty, and OpenLicence
        /// hands it to the shell to open.
        /// </summary>
        public const string CommunityLicenceUrl = "";

        /// <summary>
        /// Holds the Community dependencies: gateway, store, client, auth, staging directory and
        /// delegates. The private core constructor substitutes a new instance when none is given,
        /// so this is never null.
        /// </summary>
        private readonly CommunityPublishServices _services;
        /// <summary>
        /// True for the three Community factories and false for the local-browser path. It hides
        /// the scope selector, switches the subtitle and is required by CanChangeSource.
        /// </summary>
        private readonly bool _fromCommunityWindow;
        /// <summary>
        /// Created in InitCommunity, which every constructor path runs. It is armed with the
        /// account that owns the upload. Observe returning true is treated as "the account
        /// changed", which closes the dialog, and once Tripped is set all upload work is skipped.
        /// </summary>
        private UploadAccountGuard _guard = null!;
        /// <summary>
        /// Cancellation for one upload run, linked to _lifetime so that Detach also stops the run.
        /// StopUpload cancels it, and RunUploadAsync disposes the previous one before making the
        /// next.
        /// </summary>
        private CancellationTokenSource? _runCts;
        /// <summary>
        /// Created only when the services can send. While it is null, SendCommunityAsync reports a
        /// generic error and RunUploadAsync returns at once.
        /// </summary>
        private CommunityUploader? _uploader;
        /// <summary>
        /// The planned files and the submission id, saved to the store so an interrupted upload can
        /// be resumed later. It is built after the server start call or handed in by ForResume, and
        /// set back to null when the submission is cancelled.
        /// </summary>
        private UploadManifest? _manifest;
        /// <summary>
        /// Server id of the family. During a first publication it stays empty until the start call
        /// returns an id. CanViewContributions and ViewContributions read it.
        /// </summary>
        private string? _familyId;
        /// <summary>
        /// Server-side family name. It is the subtitle in update and resume modes and the fallback
        /// name on the done page.
        /// </summary>
        private string? _updateFamilyName;
        /// <summary>
        /// Only used by the Resume-mode cancel confirmation.
        /// </summary>
        private CommunityContribution? _resumeFamily;
        /// <summary>
        /// Chooses between the online and offline wordings of the ready text, the update hint and
        /// the done text.
        /// </summary>
        private bool _familyOnline;
        /// <summary>
        /// Details as last known on the server; BuildDetailsPatch compares the form against it.
        /// After a successful patch it is replaced with the trimmed sent values, so a later save
        /// sends only newer edits.
        /// </summary>
        private DetailsBaseline? _baseline;
        /// <summary>
        /// Thumbnail file that belongs to the current manifest. The dialog owns it and deletes it
        /// on success, on a Gone outcome, on cancellation, or when a replaced .rfa gets a new
        /// thumbnail.
        /// </summary>
        private string? _stagedThumbPath;
        /// <summary>
        /// Set once by Detach. It is volatile and is read after every await, so continuations that
        /// finish after the window closed touch no state.
        /// </summary>
        private volatile bool _closed;
        /// <summary>
        /// Incremented at the start of each upload run. ProgressRelay carries the number of its
        /// run, and ApplyProgress drops reports whose number no longer matches.
        /// </summary>
        private int _runGeneration;
        /// <summary>
        /// Step chosen for the last finished run. It is null while a run is going or after a
        /// cancel, and the sending-stage button properties read it.
        /// </summary>
        private UploadNextStep? _stop;
        /// <summary>
        /// Localized message from the last failed send. Recompute shows it instead of the
        /// validation text until OnFormEdited clears it.
        /// </summary>
        private string? _sendError;
        /// <summary>
        /// Size of the chosen .rfa, read in RefreshFileCaption. It is 0 when there is no file or
        /// the file is gone, and the size check in RebuildChecks treats 0 as failing.
        /// </summary>
        private long _rfaBytes;
        /// <summary>
        /// Set only by ForResume. OnDialogLoaded clears it before starting the upload, so the
        /// automatic start happens at most once.
        /// </summary>
        private bool _autoStartResume;
        /// <summary>
        /// Becomes true on the first ApplySource. It lets a first publication go back from the
        /// picker to the form.
        /// </summary>
        private bool _sourceApplied;
        /// <summary>
        /// Where the current Revit year came from. Reading means an asynchronous read of the saved
        /// year is still pending, and the year check's key and result depend on this value.
        /// </summary>
        private RevitYearOrigin _revitYearOrigin;
        /// <summary>
        /// Raised only while SetRevitYear writes SelectedRevitVersion, so that OnRevitYearEdited
        /// treats the write as code-driven and not as a user edit.
        /// </summary>
        private bool _settingRevitYear;
        /// <summary>
        /// Bumped whenever the source changes or the user overrides a pending read.
        /// ReadSavedRevitYearAsync compares it with the value it captured and drops its result if
        /// they differ.
        /// </summary>
        private int _yearReadGeneration;
        /// <summary>
        /// Exports a family of the open document by id to a file. While it is null,
        /// OnSourceFamilyChosen does nothing and CanPickFromDocument is false.
        /// </summary>
        private Func<long, CancellationToken, Task<FamilyExportResult>>? _exportFamily;

        [ObservableProperty] private bool _isPreparingSource;
        [ObservableProperty] private bool _replaceImages;
        [ObservableProperty] private bool _replaceDocuments;
        [ObservableProperty] private bool _licenceAccepted;
        [ObservableProperty] private bool _isRunning;
        [ObservableProperty] private bool _sendStatusIsError;
        [ObservableProperty] private double _overallPercent;

        private const string DefaultFamilyFileName = "Sanitaire collectif.rfa";

        private const string DefaultCategory = "Plumbing Fixtures";

        /// <summary>
        /// Organization flow only: AddPdf refuses files whose size in MiB is above this value, for
        /// example 2,200,000 bytes (about 2.1).
        /// </summary>
        private const double MaxPdfSizeMb = 2.0;
        private const string MockPdfFileName = "fiche_sanitaire.pdf";
        private static readonly double MockPdfSizeMb = 1.4;

        /// <summary>
        /// Path of the chosen .rfa. An empty string means no file, which makes HasRfa false.
        /// </summary>
        private string _familyDocPath = string.Empty;
        private readonly IDalrebexApiClient? _api;
        private readonly IDialogService? _dialogs;
        private readonly IShellThumbnailService? _thumbs;
        /// <summary>
        /// Image picked for the organization flow. While it is null, the family preview stands in
        /// and is written to a temporary file at publish time.
        /// </summary>
        private string? _imagePath;
        private string? _pdfPath;
        /// <summary>
        /// Set after an organization publish succeeds. From then on Recompute leaves the success
        /// footer alone.
        /// </summary>
        private bool   _published;

        [ObservableProperty] private string? _editableName;
        [ObservableProperty] private ImageSource? _familyPreview;
        [ObservableProperty] private bool _hasImage;
        [ObservableProperty] private string? _imageFileName;
        [ObservableProperty] private ImageSource? _uploadedImage;
        [ObservableProperty] private bool _imageIsFamilyDefault;
        [ObservableProperty] private bool _ownershipConfirmed;
        [ObservableProperty] private bool _hasPdf;
        [ObservableProperty] private bool _pdfHintIsError;

        /// <summary>
        /// The attribute re-evaluates PublishCommand's CanExecute whenever this changes, so the
        /// button follows validation without manual notification.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PublishCommand))]
        private bool _canPublish;

        /// <summary>
        /// A change here also reruns Recompute through OnIsBusyChanged, and Recompute requires
        /// !IsBusy for CanPublish.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PublishCommand))]
        private bool _isBusy;

        [ObservableProperty] private bool _footerMessageIsOk;

        /// <summary>
        /// Dispatcher of the thread that built the view model. Progress reports and account changes
        /// are posted here, so UI state is changed on that thread.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Parent of every token used here. Detach cancels it, which stops the upload run, a family
        /// export, a Revit-year read and a hash computation.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// Last file index reported by the uploader. ProgressRelay writes it with Volatile.Write
        /// and FailedRow reads it with Volatile.Read, as a first guess at which row failed.
        /// </summary>
        private int _lastIndex = -1;
        /// <summary>
        /// Year last set by code. PublishRevitYear.AfterEdit compares the user's selection with it
        /// to decide the new origin.
        /// </summary>
        private string _revitYearPrefill = string.Empty;

        public PublishMode Mode { get; }

        /// <summary>
        /// Set by ViewContributions together with ShowManageFamilyId, so the caller can open the
        /// management view after the window closes.
        /// </summary>
        public bool ShowManageRequested { get; private set; }

        /// <summary>
        /// True once any call here has changed server state: a details patch, a submission start, a
        /// cancel or a finished upload.
        /// </summary>
        public bool ServerStateChanged { get; private set; }

        /// <summary>
        /// Defaults to true for first publication. ForUpdate computes it from the mode and the
        /// family status, and ForResume sets it to false.
        /// </summary>
        public bool IsInitialKind { get; private set; } = true;

        public string ShowManageFamilyId { get; private set; } = string.Empty;

        [ObservableProperty] private PublishStage _stage = PublishStage.Form;

        [ObservableProperty] private string _reasonReminderText = string.Empty;

        [ObservableProperty] private string _fileSubCaption = string.Empty;

        [ObservableProperty] private string _changelog = string.Empty;

        public ObservableCollection<PublishImageItem> Images { get; } = new();

        public ObservableCollection<PublishDocumentItem> Documents { get; } = new();

        public ObservableCollection<PublishCheckItem> Checks { get; } = new();

        [ObservableProperty] private string _imagesHint = string.Empty;
        [ObservableProperty] private string _documentsHint = string.Empty;

        public ObservableCollection<UploadFileRowViewModel> FileRows { get; } = new();

        [ObservableProperty] private string _sendStatus = string.Empty;

        [ObservableProperty] private string _doneTitle = string.Empty;
        [ObservableProperty] private string _doneBody = string.Empty;
        [ObservableProperty] private bool _doneIsSuccess = true;

        [ObservableProperty] private string _familyFileName = DefaultFamilyFileName;

        public string Category { get; private set; } = string.Empty;

        public IReadOnlyList<string> RevitVersionOptions { get; } = RevitYear.PublishChoices();

        [ObservableProperty] private string _selectedRevitVersion = string.Empty;

        [ObservableProperty] private PublishTarget _scope = PublishTarget.Community;

        [ObservableProperty] private string _pdfLabel = DefaultPdfLabel;
        [ObservableProperty] private string _pdfHint = string.Empty;
        [ObservableProperty] private string _websiteUrl = string.Empty;

        public IReadOnlyList<string> Categories { get; } = ManufacturerCategories.Vocabulary;

        /// <summary>
        /// ForUpdate overwrites this with the family's category, or with an empty string when that
        /// category is not in the vocabulary.
        /// </summary>
        [ObservableProperty] private string _selectedCategory = ManufacturerCategories.Vocabulary[0];
        [ObservableProperty] private string _description = string.Empty;
        [ObservableProperty] private string _tags = string.Empty;
        [ObservableProperty] private string _footerMessage = MsgNoImage;

        /// <summary>
        /// Raised by Close, Cancel and ViewContributions, after an account change, by a send that
        /// finds the owner changed, and after an organization publish succeeds or finds no API
        /// client. The owning window does the closing.
        /// </summary>
        public event EventHandler? RequestClose;

        // --- Fabriker ----------------------------------------------------

        public static PublishDialogViewModel ForCommunityWindow(IDialogService? dialogs, PublishSourcePickerViewModel picker, Func<long, CancellationToken, Task<FamilyExportResult>> exportFamily, CommunityPublishServices? community = null)
        {
            // Opens on the source picker with nothing chosen, so the form is invalid until
            // ApplySource runs. The object initializer sets _exportFamily after the constructor
            // and InitCommunity have run. The picker's list is loaded in OnDialogLoaded, not here.
            var vm = new PublishDialogViewModel(PublishMode.FirstPublication, dialogs, community ?? CommunityPublishServices.Resolve(), true)
            {
                _exportFamily = exportFamily
            };
            vm.AttachPicker(picker);
            vm.Stage = PublishStage.PickSource;
            vm.Recompute();
            return vm;
        }

        /// <summary>
        /// Builds the dialog for a new or a corrected version of an existing family. It starts with
        /// no .rfa chosen, so the current server file is kept unless the user picks a new one. The
        /// text fields are prefilled from the server values.
        /// </summary>
        public static PublishDialogViewModel ForUpdate(CommunityContribution family, PublishMode mode, CommunitySubmission? rejected, IDialogService? dialogs = null, CommunityPublishServices? community = null, PublishSourcePickerViewModel? picker = null, Func<long, CancellationToken, Task<FamilyExportResult>>? exportFamily = null)
        {
            if (family == null)
            {
                throw new ArgumentNullException(nameof(family));
            }
            if (mode != PublishMode.NewVersion && mode != PublishMode.CorrectedVersion)
            {
                throw new ArgumentException("ForUpdate takes NewVersion or CorrectedVersion", nameof(mode));
            }

            var vm = new PublishDialogViewModel(mode, dialogs, community ?? CommunityPublishServices.Resolve(), true);
            vm._exportFamily = exportFamily;
            if (picker != null)
            {
                vm.AttachPicker(picker);
            }

            vm._familyId = family.Id ?? string.Empty;
            vm._updateFamilyName = family.Name ?? string.Empty;
            vm.IsInitialKind = CommunityPublishRules.IsInitialKind(mode, family.Status);
            vm._familyOnline = ContributionClassifier.IsOnline(family);

            // A category outside the vocabulary becomes an empty string, so the selector shows no
            // match. The same empty value goes into the baseline.
            string category = family.Category != null && ManufacturerCategories.Vocabulary.Contains(family.Category)
                ? family.Category
                : string.Empty;
            // A snapshot of the server values. BuildDetailsPatch compares the form with it, and a
            // null patch is read as "text unchanged", both for TextChanged and when sending.
            vm._baseline = new DetailsBaseline
            {
                Name        = family.Name ?? string.Empty,
                Category    = category,
                Description = family.Description ?? string.Empty,
                SourceUrl   = family.SourceUrl ?? string.Empty,
                Tags        = family.Tags ?? Array.Empty<string>()
            };
            vm.EditableName = vm._baseline.Name;
            vm.SelectedCategory = category;
            vm.Description = vm._baseline.Description;
            vm.WebsiteUrl = vm._baseline.SourceUrl;
            vm.Tags = CommunityPublishRules.JoinTags(vm._baseline.Tags);
            vm.FamilyFileName = string.Empty;
            // No year is preset because no new file has been chosen yet. ShowRevitVersion stays
            // false until HasRfa or IsInitialKind.
            vm.SetRevitYear(new RevitYearChoice(string.Empty, RevitYearOrigin.None));

            // Only a corrected version shows the rejection reminder. For example, reason text "X"
            // and note "  blurry " give "X — blurry", and an empty note gives "X".
            if (mode == PublishMode.CorrectedVersion && rejected != null)
            {
                string reason = vm.Lc(RejectionReasons.KeyFor(rejected.ReasonCode));
                vm.ReasonReminderText = string.IsNullOrWhiteSpace(rejected.ReasonNote)
                    ? reason
                    : reason + " — " + rejected.ReasonNote.Trim();
                // The old changelog is copied only for non-initial kinds, because only those show
                // the changelog field.
                if (!vm.IsInitialKind && !string.IsNullOrWhiteSpace(rejected.Changelog))
                {
                    vm.Changelog = rejected.Changelog.Trim();
                }
            }

            vm.Stage = PublishStage.Form;
            // In update mode with no file, the caption becomes the "keep current file" text.
            vm.RefreshFileCaption();
            vm.RaiseCommunityLayout();
            vm.Recompute();
            return vm;
        }

        /// <summary>
        /// Returns null instead of a dialog when there is no manifest or
        /// CommunityUploader.CanResume refuses it for the signed-in account. The refusal is logged
        /// with its ResumeCheck value.
        /// </summary>
        public static PublishDialogViewModel? ForResume(UploadManifest manifest, string? familyName = null, IDialogService? dialogs = null, CommunityPublishServices? community = null, CommunityContribution? family = null)
        {
            if (manifest == null)
            {
                return null;
            }

            var services = community ?? CommunityPublishServices.Resolve();
            ResumeCheck check = CommunityUploader.CanResume(manifest, services.CurrentUserId?.Invoke() ?? string.Empty);
            if (check != ResumeCheck.Ok)
            {
                Serilog.Log.Warning("PublishDialog: resume refused ({Check}) for submission {Id}", check, manifest.SubmissionId);
                return null;
            }

            // The object initializer gives the dialog its manifest right after the constructor.
            // The guard is then armed with the manifest's owner, not with the current account, so
            // a different signed-in user trips it.
            var vm = new PublishDialogViewModel(PublishMode.Resume, dialogs, services, true)
            {
                _manifest = manifest
            };
            vm._familyId = manifest.FamilyId ?? string.Empty;
            vm._updateFamilyName = familyName ?? string.Empty;
            vm._resumeFamily = family;
            vm.IsInitialKind = false;
            vm._guard.Arm(manifest.OwnerUserId);
            // Rows come from the manifest, and files it already confirms are shown as sent. Paused
            // makes the resume and cancel buttons available, and _autoStartResume lets
            // OnDialogLoaded start the upload without a click.
            vm.BuildRows();
            vm._stop = UploadNextStep.Paused;
            vm._autoStartResume = true;
            vm.Stage = PublishStage.Sending;
            vm.SetSendStatus(vm.Lc("Comm_Publish_ResumeReady"), false);
            vm.RaiseCommunityLayout();
            return vm;
        }

        /// <summary>
        /// Runs from the private core constructor, which every path reaches. It creates the guard
        /// before anything can call Observe, and builds the uploader only when sending is possible.
        /// It also hooks the collections so that adding, removing or moving an image or document
        /// refreshes counts and validation.
        /// </summary>
        private void InitCommunity()
        {
            _guard = new UploadAccountGuard(_lifetime);
            if (_services.CanSend)
            {
                _uploader = new CommunityUploader(_services.Gateway, _services.Store);
            }

            string userId = SafeCurrentUserId();
            // With nobody signed in the guard stays unarmed. SendCommunityAsync arms it later with
            // the account that actually sends.
            if (userId.Length > 0)
            {
                _guard.Arm(userId);
            }

            if (_services.Auth != null)
            {
                // Detach removes this handler, which keeps the auth service from holding on to a
                // closed dialog.
                _services.Auth.AuthStateChanged += OnAuthStateChanged;
            }

            Images.CollectionChanged += (s, e) => OnGalleryChanged();
            Documents.CollectionChanged += (s, e) => OnDocumentsChanged();
        }

        private string Lc(string key) => L(key);

        /// <summary>
        /// Formats with the current UI culture. If the localized text's placeholders do not match
        /// the arguments, the FormatException is caught and the raw text is shown unformatted.
        /// </summary>
        private string LFc(string key, params object[] args)
        {
            try
            {
                return string.Format(CultureInfo.CurrentUICulture, L(key), args);
            }
            catch (FormatException)
            {
                return L(key);
            }
        }

        /// <summary>
        /// Returns an empty string when the delegate is missing, returns null or throws, so callers
        /// only need to check Length.
        /// </summary>
        private string SafeCurrentUserId()
        {
            try
            {
                return _services.CurrentUserId?.Invoke() ?? string.Empty;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "PublishDialog: reading the signed-in account failed");
                return string.Empty;
            }
        }

        /// <summary>
        /// Normalized version of the running Revit. Used as the year of a family exported from the
        /// open document.
        /// </summary>
        private static string RunningYear() => RevitYear.Normalize(RevitContext.VersionNumber);

        // --- Steg och layout ----------------------------------------------

        public bool IsPickSource => Stage == PublishStage.PickSource;
        /// <summary>
        /// These stage flags are computed, and OnStageChanged raises all of them together.
        /// </summary>
        public bool IsForm => Stage == PublishStage.Form;
        public bool IsSending => Stage == PublishStage.Sending;
        public bool IsDone => Stage == PublishStage.Done;
        public bool ShowFormFooter => IsForm;

        public string HeaderTitle
        {
            get
            {
                // Resume and both update modes have their own title; first publication falls to
                // the default.
                switch (Mode)
                {
                    case PublishMode.NewVersion:
                        return L("Comm_Publish_Title_NewVersion");
                    case PublishMode.CorrectedVersion:
                        return L("Comm_Publish_Title_Corrected");
                    case PublishMode.Resume:
                        return L("Comm_Publish_Title_Resume");
                    default:
                        return L("Dialog_PublishFamilyTitle");
                }
            }
        }

        /// <summary>
        /// True for both update modes. In these modes the .rfa is optional and the text can be
        /// saved on its own.
        /// </summary>
        public bool IsUpdateMode => Mode == PublishMode.NewVersion || Mode == PublishMode.CorrectedVersion;

        /// <summary>
        /// Only the local-browser path of a first publication can choose between Community and
        /// organization.
        /// </summary>
        public bool ShowScopeSelector => Mode == PublishMode.FirstPublication && !_fromCommunityWindow;

        /// <summary>
        /// Initial kinds always send images and documents. Later versions show these zones only
        /// when the user ticks ReplaceImages or ReplaceDocuments.
        /// </summary>
        public bool ShowImagesZone => IsCommunity && (IsInitialKind || ReplaceImages);
        public bool ShowDocumentsZone => IsCommunity && (IsInitialKind || ReplaceDocuments);

        /// <summary>
        /// Replace choices and the changelog apply only to non-initial Community updates, where the
        /// existing files can be kept.
        /// </summary>
        public bool ShowReplaceChoices => IsCommunity && IsUpdateMode && !IsInitialKind;

        public bool ShowChangelog => IsCommunity && IsUpdateMode && !IsInitialKind;

        /// <summary>
        /// In a Community update the year is asked only once a new .rfa is chosen, because the year
        /// describes that file.
        /// </summary>
        public bool ShowRevitVersion => IsOrganization || IsInitialKind || HasRfa;

        public bool ShowUpdateTextHint => IsCommunity && IsUpdateMode;
        /// <summary>
        /// Uses the initial wording when the family is initial or not online. Otherwise it uses the
        /// wording for an online family.
        /// </summary>
        public string UpdateTextHint => L(IsInitialKind || !_familyOnline ? "Comm_Publish_UpdateTextHintInitial" : "Comm_Publish_UpdateTextHint");

        public bool ShowRfaChooser => IsCommunity && IsUpdateMode;

        /// <summary>
        /// Only a first publication from the Community window with a picker attached may go back to
        /// choosing a source.
        /// </summary>
        public bool CanChangeSource => _fromCommunityWindow && Mode == PublishMode.FirstPublication && SourcePicker != null;
        public bool CanPickFromDocument => SourcePicker?.HasDocument == true && _exportFamily is not null;

        public bool HasRfa => !string.IsNullOrEmpty(_familyDocPath);

        public bool CanRemoveRfa => IsUpdateMode && HasRfa;

        /// <summary>
        /// A changelog is required exactly when a new .rfa is being sent.
        /// </summary>
        public bool ChangelogRequired => HasRfa;

        public bool HasReasonReminder => !string.IsNullOrEmpty(ReasonReminderText);

        public bool HasLicenceLink => !string.IsNullOrEmpty(CommunityLicenceUrl);

        /// <summary>
        /// Builds a fresh form on every read, so this is re-evaluated each time Recompute or
        /// RaiseCommunityLayout raises it.
        /// </summary>
        public bool ShowLicence => IsCommunity
            && Mode != PublishMode.Resume
            && CommunityPublishRules.RequiresLicence(BuildForm());

        /// <summary>
        /// In an update the form is always valid to return to. A first publication needs a source
        /// applied first.
        /// </summary>
        public bool CanReturnToForm => IsPickSource && (_sourceApplied || IsUpdateMode);

        public PublishSourcePickerViewModel? SourcePicker { get; private set; }

        /// <summary>
        /// None of these computed properties notify on their own. Any change to Scope, the chosen
        /// file, IsInitialKind or the replace choices must call this, or the view keeps stale
        /// visibility.
        /// </summary>
        private void RaiseCommunityLayout()
        {
            OnPropertyChanged(nameof(ShowScopeSelector));
            OnPropertyChanged(nameof(ShowImagesZone));
            OnPropertyChanged(nameof(ShowDocumentsZone));
            OnPropertyChanged(nameof(ShowReplaceChoices));
            OnPropertyChanged(nameof(ShowChangelog));
            OnPropertyChanged(nameof(ShowRevitVersion));
            OnPropertyChanged(nameof(ShowUpdateTextHint));
            OnPropertyChanged(nameof(UpdateTextHint));
            OnPropertyChanged(nameof(ShowRfaChooser));
            OnPropertyChanged(nameof(CanChangeSource));
            OnPropertyChanged(nameof(CanPickFromDocument));
            OnPropertyChanged(nameof(HasRfa));
            OnPropertyChanged(nameof(CanRemoveRfa));
            OnPropertyChanged(nameof(ChangelogRequired));
            OnPropertyChanged(nameof(ShowLicence));
            OnPropertyChanged(nameof(IsUpdateMode));
            OnPropertyChanged(nameof(SubtitleText));
            OnPropertyChanged(nameof(CanUsePreviewAsImage));
            OnPropertyChanged(nameof(PrimaryText));
        }

        /// <summary>
        /// Counts the trimmed changelog, so "  fixed  " shows as "5 / " followed by the maximum.
        /// The counter reads the invariant culture.
        /// </summary>
        public string ChangelogCounter =>
            (Changelog ?? string.Empty).Trim().Length.ToString(CultureInfo.InvariantCulture) + " / " + CommunityPublishRules.ChangelogMaxChars.ToString(CultureInfo.InvariantCulture);

        public bool CanAddImage => Images.Count < CommunityPublishRules.MaxImages;
        public bool CanAddDocument => Documents.Count < CommunityPublishRules.MaxDocuments;
        public bool HasImages => Images.Count > 0;
        public bool HasDocuments => Documents.Count > 0;
        /// <summary>
        /// Offered only while the gallery is empty, so the preview can only become the first, cover
        /// image.
        /// </summary>
        public bool CanUsePreviewAsImage => ShowImagesZone && HasFamilyPreview && Images.Count == 0;
        public string ImageCountText
        {
            get
            {
                return Images.Count.ToString(CultureInfo.InvariantCulture) + " / 6";
            }
        }
        public string DocumentCountText
        {
            get
            {
                return Documents.Count.ToString(CultureInfo.InvariantCulture) + " / 5";
            }
        }
        public bool HasImagesHint => !string.IsNullOrEmpty(ImagesHint);
        public bool HasDocumentsHint => !string.IsNullOrEmpty(DocumentsHint);
        /// <summary>
        /// Cover status is recomputed from position after every change, so whatever sits at index 0
        /// is always the cover, including after SetCover's Move. It ends in OnFormEdited, so any
        /// gallery change also clears the last send error.
        /// </summary>
        private void OnGalleryChanged()
        {
            for (int i = 0; i < Images.Count; i++)
            {
                Images[i].IsCover = i == 0;
            }
            OnPropertyChanged(nameof(CanAddImage));
            OnPropertyChanged(nameof(HasImages));
            OnPropertyChanged(nameof(CanUsePreviewAsImage));
            OnPropertyChanged(nameof(ImageCountText));
            OnFormEdited();
        }
        private void OnDocumentsChanged()
        {
            OnPropertyChanged(nameof(CanAddDocument));
            OnPropertyChanged(nameof(HasDocuments));
            OnPropertyChanged(nameof(DocumentCountText));
            OnFormEdited();
        }

        // --- Bilder och dokument ------------------------------------------

        [RelayCommand]
        private void AddGalleryImage()
        {
            // Order: respect the cap, pick a file, refuse a duplicate, validate, then add. Adding
            // fires CollectionChanged and so OnGalleryChanged. Any unexpected exception ends as a
            // "missing file" hint.
            try
            {
                if (!CanAddImage)
                {
                    return;
                }

                string? picked = _dialogs?.ShowOpenFilePicker(L("Comm_Publish_PickImageTitle"), L("Comm_Publish_PickImageFilter"));
                if (string.IsNullOrEmpty(picked))
                {
                    return;
                }

                // Duplicates are found by full path, ignoring case. LocalPath holds
                // FileInfo.FullName, so relative and absolute forms of one path match.
                if (Images.Any(i => string.Equals(i.LocalPath, Path.GetFullPath(picked), StringComparison.OrdinalIgnoreCase)))
                {
                    ImagesHint = L("Comm_Publish_File_Duplicate");
                    return;
                }

                var item = TryMakeImage(picked, out var problem);
                if (item == null)
                {
                    ImagesHint = L(CommunityPublishFlow.FileProblemKey(problem));
                    return;
                }

                ImagesHint = string.Empty;
                Images.Add(item);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: add gallery image failed");
                ImagesHint = L("Comm_Publish_File_Missing");
            }
        }
        /// <summary>Läser och kontrollerar en bild; filtypen bestäms ur filens innehåll,
        /// inte ur filändelsen.</summary>
        private static PublishImageItem? TryMakeImage(string path, out PublishFileProblem problem)
        {
            // Starts as Missing, so a file that does not exist returns null with that reason
            // without any other check.
            problem = PublishFileProblem.Missing;

            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }

            string contentType = CommunityPublishFiles.SniffContentType(CommunityPublishFiles.ReadHead(info.FullName));
            // The name, size and sniffed type are all passed in. A file whose contents are not a
            // supported image is refused even when its extension looks right.
            problem = CommunityPublishFiles.CheckImage(info.Name, info.Length, contentType);
            if (problem != PublishFileProblem.None)
            {
                return null;
            }

            return new PublishImageItem
            {
                LocalPath = info.FullName,
                FileName = info.Name,
                Length = info.Length,
                ContentType = contentType,
                Preview = LoadFrozenImage(info.FullName, 240)
            };
        }
        /// <summary>
        /// Removing an image fires OnGalleryChanged, which moves cover status to the new first
        /// item. Any stale hint is cleared.
        /// </summary>
        [RelayCommand]
        private void RemoveGalleryImage(PublishImageItem? item)
        {
            if (item == null)
            {
                return;
            }

            Images.Remove(item);
            ImagesHint = string.Empty;
        }
        /// <summary>
        /// Index 0 is already the cover and -1 means the item is not in the list; both do nothing.
        /// The Move raises CollectionChanged, which reassigns the cover flags.
        /// </summary>
        [RelayCommand]
        private void SetCover(PublishImageItem? item)
        {
            if (item == null)
            {
                return;
            }

            int index = Images.IndexOf(item);
            if (index > 0)
            {
                Images.Move(index, 0);
            }
        }
        /// <summary>
        /// Writes the family preview into the staging directory and adds it as a gallery image
        /// after the same checks a picked file gets. Because that file lives under the staging
        /// directory, DeleteStagedFiles removes it when asked to include images.
        /// </summary>
        [RelayCommand]
        private void UsePreviewAsImage()
        {
            try
            {
                if (!CanUsePreviewAsImage)
                {
                    return;
                }

                var (thumb, _) = WriteThumbnail(FamilyPreview, null, _services.StagingDirectory, "preview");
                if (thumb == null)
                {
                    return;
                }

                var item = TryMakeImage(thumb, out var problem);
                if (item == null)
                {
                    ImagesHint = L(CommunityPublishFlow.FileProblemKey(problem));
                    return;
                }

                // The decoded family preview replaces the 240-pixel copy for display; the staged
                // file on disk is what gets sent.
                item.Preview = FamilyPreview;
                Images.Add(item);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: use preview as image failed");
            }
        }

        /// <summary>
        /// Same flow as the gallery. The size problem gets its own message key, and every other
        /// problem goes through FileProblemKey.
        /// </summary>
        [RelayCommand]
        private void AddDocument()
        {
            try
            {
                if (!CanAddDocument)
                {
                    return;
                }

                string? path = _dialogs?.ShowOpenFilePicker(L("Publish_PickPdfTitle"), "PDF (*.pdf)|*.pdf");
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                var fi = new FileInfo(path);
                if (Documents.Any(d => string.Equals(d.LocalPath, fi.FullName, StringComparison.OrdinalIgnoreCase)))
                {
                    DocumentsHint = L("Comm_Publish_File_Duplicate");
                    return;
                }

                // A missing file is reported as Missing without reading it. Otherwise the head
                // bytes decide the content type used by CheckDocument.
                var problem = fi.Exists
                    ? CommunityPublishFiles.CheckDocument(fi.Name, fi.Length, CommunityPublishFiles.SniffContentType(CommunityPublishFiles.ReadHead(fi.FullName)))
                    : PublishFileProblem.Missing;
                if (problem != PublishFileProblem.None)
                {
                    DocumentsHint = problem == PublishFileProblem.TooLarge
                        ? L("Comm_Publish_File_TooLarge")
                        : L(CommunityPublishFlow.FileProblemKey(problem));
                    return;
                }

                DocumentsHint = string.Empty;
                Documents.Add(new PublishDocumentItem
                {
                    LocalPath = fi.FullName,
                    FileName = fi.Name,
                    Length = fi.Length
                });
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: add document failed");
                DocumentsHint = L("Comm_Publish_File_Missing");
            }
        }
        /// <summary>
        /// The hint is cleared because it may refer to the removed file.
        /// </summary>
        [RelayCommand]
        private void RemoveDocument(PublishDocumentItem? item)
        {
            if (item == null)
            {
                return;
            }

            Documents.Remove(item);
            DocumentsHint = string.Empty;
        }

        [RelayCommand]
        private void OpenLicence()
        {
            if (!HasLicenceLink)
            {
                return;
            }

            // A shell failure is only logged; the dialog stays as it is.
            try
            {
                Process.Start(new ProcessStartInfo(CommunityLicenceUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "PublishDialog: opening the licence page failed");
            }
        }

        // --- Källfamilj ---------------------------------------------------

        private void AttachPicker(PublishSourcePickerViewModel? picker)
        {
            // Stores the picker even when it is null, so CanChangeSource and CanPickFromDocument
            // read the current value. Detach removes both subscriptions.
            SourcePicker = picker;
            if (picker == null)
            {
                return;
            }

            picker.FamilyChosen += OnSourceFamilyChosen;
            picker.DiskFileRequested += OnSourceDiskRequested;
            OnPropertyChanged(nameof(SourcePicker));
            OnPropertyChanged(nameof(CanPickFromDocument));
            OnPropertyChanged(nameof(CanChangeSource));
        }

        /// <summary>
        /// This is an async void event handler, so every failure is caught here. The picker shows
        /// the busy state, the family is exported through _exportFamily with the lifetime token,
        /// and the exported file becomes the source. The stage moves to Form only on success. The
        /// finally block resets the busy flags on every path, including after close.
        /// </summary>
        private async void OnSourceFamilyChosen(SourceFamilyItem item)
        {
            if (item == null || _exportFamily == null || _closed)
            {
                return;
            }

            var picker = SourcePicker;
            try
            {
                if (picker != null)
                {
                    picker.IsBusy = true;
                    picker.ErrorText = string.Empty;
                }
                IsPreparingSource = true;

                // The export may take time. _closed is checked straight afterwards so a dialog
                // closed meanwhile changes nothing.
                FamilyExportResult? result = await _exportFamily(item.FamilyId, _lifetime.Token).ConfigureAwait(true);
                if (_closed)
                {
                    return;
                }

                // A result counts as usable only when it reports success and its path exists on
                // disk; anything else shows the export-failed text in the picker.
                if (result == null || !result.Success || string.IsNullOrEmpty(result.Path) || !File.Exists(result.Path))
                {
                    Serilog.Log.Warning("PublishDialog: staging family {Id} failed: {Error}", item.FamilyId, result?.Error);
                    if (picker != null)
                    {
                        picker.ErrorText = L("Comm_Publish_Source_ExportFailed");
                    }
                    return;
                }

                // The running Revit saved the export, so its version is used as the year.
                ApplySource(result.Path, item.Name, PublishRevitYear.FromRunningRevitExport(RunningYear()), item.Preview);
                Stage = PublishStage.Form;
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: staging family {Id} failed", item.FamilyId);
                if (picker != null && !_closed)
                {
                    picker.ErrorText = L("Comm_Publish_Source_ExportFailed");
                }
            }
            finally
            {
                if (picker != null)
                {
                    picker.IsBusy = false;
                }
                IsPreparingSource = false;
            }
        }

        /// <summary>
        /// The form is shown only when a file was actually chosen; cancelling the file dialog
        /// leaves the picker open.
        /// </summary>
        private void OnSourceDiskRequested()
        {
            if (PickRfaFromDisk())
            {
                Stage = PublishStage.Form;
            }
        }

        /// <summary>
        /// ApplySource sets an empty year with origin Reading, and then the saved year is read in
        /// the background. ApplySource has already bumped _yearReadGeneration, and the read
        /// captures the value before its first await, so this read stays current until the source
        /// or the year changes again.
        /// </summary>
        private bool PickRfaFromDisk()
        {
            try
            {
                string? path = _dialogs?.ShowOpenFilePicker(L("Comm_Publish_PickRfaTitle"), L("Comm_Publish_PickRfaFilter"));
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return false;
                }

                ApplySource(path, Path.GetFileNameWithoutExtension(path), new RevitYearChoice(string.Empty, RevitYearOrigin.Reading), null);
                _ = ReadSavedRevitYearAsync(path);
                return true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: choosing an .rfa failed");
                return false;
            }
        }

        /// <summary>
        /// Makes a file the current source. In update modes the server name is kept, so
        /// EditableName changes only for a first publication. Licence acceptance is reset because
        /// it covered the earlier file. A given preview shows at once, and LoadFamilyPreviewAsync
        /// may then replace it with the shell thumbnail of the same path.
        /// </summary>
        private void ApplySource(string? path, string? familyName, RevitYearChoice year, ImageSource? preview)
        {
            _familyDocPath = path ?? string.Empty;
            _sourceApplied = true;
            // Any year read started for an earlier file is now stale.
            _yearReadGeneration++;
            FamilyFileName = Path.GetFileName(_familyDocPath);
            if (Mode == PublishMode.FirstPublication)
            {
                EditableName = (familyName ?? string.Empty).Trim();
            }
            SetRevitYear(year);
            FamilyPreview = preview;
            LicenceAccepted = false;
            RefreshFileCaption();
            _ = LoadFamilyPreviewAsync();
            RaiseCommunityLayout();
            OnFormEdited();
        }

        /// <summary>
        /// Resets _rfaBytes first, so a file that has gone reads as size 0. For example, a 3 MB
        /// file shows its formatted size, a middle dot and the file name. On an exception the plain
        /// FamilyFileName is shown.
        /// </summary>
        private void RefreshFileCaption()
        {
            try
            {
                _rfaBytes = 0;
                if (HasRfa && File.Exists(_familyDocPath))
                {
                    long length = new FileInfo(_familyDocPath).Length;
                    _rfaBytes = length;
                    FileSubCaption = PublishFormat.Size(length) + " · " + Path.GetFileName(_familyDocPath);
                }
                else if (IsUpdateMode)
                {
                    FileSubCaption = L("Comm_Publish_KeepCurrentFile");
                }
                else
                {
                    FileSubCaption = HasRfa ? Path.GetFileName(_familyDocPath) : L("Comm_Publish_NoFileChosen");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "PublishDialog: file caption failed");
                FileSubCaption = FamilyFileName ?? string.Empty;
            }
        }

        /// <summary>
        /// The flag makes OnRevitYearEdited ignore this write. The property's change handler still
        /// runs OnFormEdited, so a code-driven year change also clears the last send error. The
        /// try/finally lowers the flag even if a handler throws.
        /// </summary>
        private void SetRevitYear(RevitYearChoice choice)
        {
            _settingRevitYear = true;
            try
            {
                _revitYearOrigin = choice.Origin;
                _revitYearPrefill = choice.Year;
                SelectedRevitVersion = choice.Year;
            }
            finally
            {
                _settingRevitYear = false;
            }
            Recompute();
        }

        /// <summary>
        /// If the user picks a year while a read is pending, the generation is bumped and the
        /// origin cleared, so the late read cannot overwrite the user's choice. AfterEdit then
        /// decides the origin from the prefill and the new value.
        /// </summary>
        private void OnRevitYearEdited()
        {
            if (_settingRevitYear)
            {
                return;
            }

            if (_revitYearOrigin == RevitYearOrigin.Reading)
            {
                _yearReadGeneration++;
                _revitYearOrigin = RevitYearOrigin.None;
            }
            _revitYearOrigin = PublishRevitYear.AfterEdit(_revitYearOrigin, _revitYearPrefill, SelectedRevitVersion);
        }

        /// <summary>
        /// The generation is captured before the first await and checked again after it. A read cut
        /// short by closing returns quietly. A read cut short by its own 30-second limit, or one
        /// that fails, counts as an empty year and is still applied if nothing has changed since.
        /// </summary>
        private async Task ReadSavedRevitYearAsync(string path)
        {
            int generation = _yearReadGeneration;
            string year = string.Empty;
            try
            {
                if (_services.ReadSavedRevitYear != null)
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    cts.CancelAfter(TimeSpan.FromSeconds(30));
                    year = await _services.ReadSavedRevitYear(path, cts.Token).ConfigureAwait(true) ?? string.Empty;
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "PublishDialog: reading the Revit year of {Path} failed", path);
                year = string.Empty;
            }

            // The result is dropped if the dialog closed, the source changed, or the user picked a
            // year in the meantime.
            if (_closed || generation != _yearReadGeneration || _revitYearOrigin != RevitYearOrigin.Reading)
            {
                return;
            }
            // The path must still match the current source, compared ignoring case.
            if (!string.Equals(path, _familyDocPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            SetRevitYear(PublishRevitYear.FromRead(year));
        }

        /// <summary>
        /// Goes back to the picker and reloads its list with the lifetime token.
        /// </summary>
        [RelayCommand]
        private void ChangeSource()
        {
            if (SourcePicker == null)
            {
                return;
            }

            Stage = PublishStage.PickSource;
            SourcePicker.LoadAsync(_lifetime.Token);
        }

        /// <summary>
        /// Unlike the picker's disk request, this stays on the current stage; it is used from the
        /// form.
        /// </summary>
        [RelayCommand]
        private void ChooseRfaFromDisk()
        {
            PickRfaFromDisk();
        }

        /// <summary>
        /// Opens the picker over the form so a family can be exported from the open document. It is
        /// guarded by CanPickFromDocument, which needs both a document and an export delegate.
        /// </summary>
        [RelayCommand]
        private void ChooseRfaFromDocument()
        {
            if (!CanPickFromDocument)
            {
                return;
            }

            Stage = PublishStage.PickSource;
            SourcePicker!.LoadAsync(_lifetime.Token);
        }

        /// <summary>
        /// Update modes only. Clearing the path makes HasRfa false, which goes back to keeping the
        /// server's current file and hides the year. The generation bump discards any pending year
        /// read.
        /// </summary>
        [RelayCommand]
        private void RemoveRfa()
        {
            if (!IsUpdateMode)
            {
                return;
            }

            _familyDocPath = string.Empty;
            FamilyFileName = string.Empty;
            FamilyPreview  = null;
            _yearReadGeneration++;
            SetRevitYear(new RevitYearChoice(string.Empty, RevitYearOrigin.None));
            RefreshFileCaption();
            RaiseCommunityLayout();
            OnFormEdited();
        }

        /// <summary>
        /// Ignored unless CanReturnToForm; otherwise a first publication could reach the form
        /// without a source.
        /// </summary>
        [RelayCommand]
        private void BackToForm()
        {
            if (!CanReturnToForm)
            {
                return;
            }

            Stage = PublishStage.Form;
        }

        // --- Formulär och kontroller --------------------------------------

        private CommunityPublishForm BuildForm()
        {
            // Without a file the size is 0, even if _rfaBytes still holds an older value.
            long rfaBytes = HasRfa ? _rfaBytes : 0;

            // A patch is built only in update modes. A non-null patch means the text differs from
            // the baseline and becomes TextChanged.
            DetailsPatch? patch = IsUpdateMode ? CommunityPublishRules.BuildDetailsPatch(_baseline, EditableName, SelectedCategory, Description, WebsiteUrl, Tags) : null;
            return new CommunityPublishForm
            {
                Mode                 = Mode,
                IsInitialKind        = IsInitialKind,
                HasRfa               = HasRfa,
                RfaBytes             = rfaBytes,
                HasThumbnail         = HasFamilyPreview || Images.Count > 0,
                Name                 = EditableName,
                Category             = SelectedCategory,
                RevitVersion         = SelectedRevitVersion,
                Description          = Description,
                SourceUrl            = WebsiteUrl,
                TagsText             = Tags,
                Changelog            = Changelog,
                ImageCount           = Images.Count,
                DocumentCount        = Documents.Count,
                ReplaceImages        = ReplaceImages,
                ReplaceDocuments     = ReplaceDocuments,
                TextChanged          = patch != null,
                LicenceAccepted      = LicenceAccepted
            };
        }

        /// <summary>Varje ändring i formuläret rensar det senaste sändningsfelet.</summary>
        private void OnFormEdited()
        {
            // Recompute runs after clearing, so the footer goes back to validation text on the
            // same edit.
            _sendError = null;
            Recompute();
        }

        /// <summary>
        /// CanPublish needs no blocker, no busy state and the Form stage. The checks are rebuilt
        /// even while busy, but the footer is left alone then, so the "preparing" text from
        /// SendCommunityAsync stays visible.
        /// </summary>
        private void RecomputeCommunity()
        {
            var form = BuildForm();
            PublishBlocker blocker = CommunityPublishRules.Validate(form);

            CanPublish = blocker == PublishBlocker.None && !IsBusy && Stage == PublishStage.Form;

            OnPropertyChanged(nameof(ShowLicence));
            OnPropertyChanged(nameof(PrimaryText));

            RebuildChecks(form);

            if (IsBusy)
            {
                return;
            }

            if (_sendError != null)
            {
                FooterMessage = _sendError;
                FooterMessageIsOk = false;
                return;
            }

            // With no blocker, an update that only saves text shows the ready text in its online
            // or offline wording; anything that starts a submission shows the review text. With a
            // blocker, the blocker's own message is shown.
            FooterMessage = blocker == PublishBlocker.None
                ? L(IsUpdateMode && !CommunityPublishRules.StartsSubmission(form)
                    ? (_familyOnline ? "Comm_Publish_ReadyText" : "Comm_Publish_ReadyTextOffline")
                    : "Comm_Publish_ReadyReview")
                : L(CommunityPublishFlow.BlockerKey(blocker));
            FooterMessageIsOk = blocker == PublishBlocker.None;
        }

        /// <summary>
        /// The button says "save changes" only for an update that starts no submission; every other
        /// Community case submits for review.
        /// </summary>
        public string PrimaryText
        {
            get
            {
                if (!IsCommunity)
                {
                    return L("Action_Publish");
                }

                return !IsUpdateMode || CommunityPublishRules.StartsSubmission(BuildForm())
                    ? L("Comm_Publish_SubmitForReview")
                    : L("Comm_Publish_SaveChanges");
            }
        }

        /// <summary>
        /// Builds the check list from the snapshot, then clears and refills Checks so the list
        /// always matches the current form.
        /// </summary>
        private void RebuildChecks(CommunityPublishForm form)
        {
            var items = new List<PublishCheckItem>();

            if (form.HasRfa)
            {
                // The size must be above zero and no larger than the limit, so a file that could
                // not be read shows as too large.
                bool sizeOk = form.RfaBytes > 0 && form.RfaBytes <= CommunityPublishRules.RfaMaxBytes;
                items.Add(new PublishCheckItem
                {
                    IsOk = sizeOk,
                    Text = sizeOk ? LFc("Comm_Publish_Check_SizeOk", PublishFormat.Size(form.RfaBytes))
                                  : LFc("Comm_Publish_Check_SizeTooLarge", PublishFormat.Size(form.RfaBytes))
                });
            }
            else if (form.IsInitialKind)
            {
                items.Add(new PublishCheckItem { IsOk = false, Text = L("Comm_Publish_Check_NoFile") });
            }

            if (CommunityPublishRules.RequiresRevitVersion(form))
            {
                // The year is normalized before both the check and the text, so the message shows
                // the same value that would be sent.
                string version = RevitYear.Normalize(form.RevitVersion);
                items.Add(new PublishCheckItem
                {
                    IsOk = PublishRevitYear.CheckIsOk(_revitYearOrigin, version),
                    Text = LFc(PublishRevitYear.CheckKey(_revitYearOrigin, version), version)
                });
            }

            if (CommunityPublishRules.SendsImages(form))
            {
                items.Add(new PublishCheckItem
                {
                    IsOk = form.ImageCount >= 1,
                    Text = form.ImageCount >= 1
                        ? LFc("Comm_Publish_Check_Images", form.ImageCount)
                        : L("Comm_Publish_Check_NoImage")
                });
            }

            // The thumbnail wording follows the source: the .rfa preview first, then a gallery
            // cover, then none.
            if (form.HasRfa)
            {
                items.Add(new PublishCheckItem
                {
                    IsOk = form.HasThumbnail,
                    Text = HasFamilyPreview ? L("Comm_Publish_Check_ThumbFromRfa")
                        : form.HasThumbnail ? L("Comm_Publish_Check_ThumbFromCover") : L("Comm_Publish_Check_NoThumb")
                });
            }

            Checks.Clear();
            foreach (var item in items)
            {
                Checks.Add(item);
            }
        }

        // --- Byte av inloggat konto stänger dialogen ---------------------
        private void OnAuthStateChanged(object? sender, EventArgs e)
        {
            // An organization-scoped first publication ignores account changes. Otherwise the new
            // account id, empty when signed out, goes to the guard. When Observe reports a change,
            // the close is posted to the dispatcher and skipped if Detach has already run.
            try
            {
                if (Mode == PublishMode.FirstPublication && Scope != PublishTarget.Community)
                {
                    return;
                }

                string userId = _services.Auth is { IsAuthenticated: true } auth ? (auth.CurrentUser?.Id ?? string.Empty) : string.Empty;
                if (!_guard.Observe(userId))
                {
                    return;
                }

                Serilog.Log.Information("PublishDialog: signed-in account changed — upload stopped, dialog closed");
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (!_closed) { RequestClose?.Invoke(this, EventArgs.Empty); }
                    }
                    catch (Exception ex) { Serilog.Log.Warning(ex, "PublishDialog: close after account change failed"); }
                }));
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "PublishDialog: account change handling failed");
            }
        }

        // --- Livscykel ----------------------------------------------------

        public void Detach()
        {
            // Safe to call more than once. Each unsubscription has its own try so one failure does
            // not skip the rest. Cancelling _lifetime stops the upload run, a family export, a
            // Revit-year read and a hash computation.
            if (_closed)
            {
                return;
            }

            _closed = true;
            try { if (_services.Auth != null) { _services.Auth.AuthStateChanged -= OnAuthStateChanged; } } catch (Exception ex) { Serilog.Log.Warning(ex, "PublishDialog: auth detach failed"); }
            try
            {
                if (SourcePicker != null)
                {
                    SourcePicker.FamilyChosen -= OnSourceFamilyChosen;
                    SourcePicker.DiskFileRequested -= OnSourceDiskRequested;
                }
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "PublishDialog: picker detach failed"); }
            try { _lifetime.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Starts the picker's load once the window is up. In resume mode it also starts the upload
        /// once, without awaiting it, through the wrapper that logs failures.
        /// </summary>
        public void OnDialogLoaded()
        {
            try
            {
                if (Stage == PublishStage.PickSource && SourcePicker != null)
                {
                    SourcePicker.LoadAsync(_lifetime.Token);
                }

                if (_autoStartResume)
                {
                    _autoStartResume = false;
                    _ = RunUploadSafeAsync();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: loaded handling failed");
            }
        }

        // --- Skicka in till Community -------------------------------------

        private async Task SendCommunityAsync()
        {
            // Order of a Community send: make sure someone is signed in, arm and check the guard,
            // save any text patch, prepare and check the files, start the submission, save the
            // manifest, then run the upload. A text-only update ends after the patch.
            if (!CanPublish || _closed)
            {
                return;
            }

            if (!_services.CanSend || _uploader is null)
            {
                _sendError = L("Cloud_Err_Generic");
                Recompute();
                return;
            }

            string owner = SafeCurrentUserId();
            if (owner.Length == 0)
            {
                try
                {
                    // Sign-in is offered once. If it fails or is declined the owner stays empty
                    // and the send stops with a sign-in message.
                    if (_services.EnsureSignedIn?.Invoke() ?? false)
                    {
                        owner = SafeCurrentUserId();
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "PublishDialog: sign-in prompt failed");
                }
            }
            if (owner.Length == 0)
            {
                _sendError = L("Comm_Publish_SignInRequired");
                Recompute();
                return;
            }

            // A fresh first publication re-arms the guard with the account that sends now, so it
            // becomes the owner. In other cases the guard is armed only if nothing armed it yet.
            if (Mode == PublishMode.FirstPublication && _manifest == null)
            {
                _guard.Arm(owner);
            }
            else if (!_guard.IsArmed)
            {
                _guard.Arm(owner);
            }

            // If the guard was armed for another account, the dialog closes instead of sending
            // under the wrong owner.
            if (_guard.Observe(owner))
            {
                RequestClose?.Invoke(this, EventArgs.Empty);
                return;
            }

            var ct = _lifetime.Token;
            var form = BuildForm();
            _sendError = null;
            IsBusy = true;
            // IsBusy is already true at this point, so Recompute keeps this footer text and leaves
            // it alone until the busy state ends.
            FooterMessage = L("Comm_Publish_Preparing");
            FooterMessageIsOk = true;
            string? thumbPath = null;
            try
            {
                if (IsUpdateMode)
                {
                    var patch = CommunityPublishRules.BuildDetailsPatch(_baseline, EditableName, SelectedCategory, Description, WebsiteUrl, Tags);
                    if (patch != null)
                    {
                        // The patch is saved before any file work. If a later step fails, the text
                        // change is already on the server.
                        await _services.Client.UpdateDetailsAsync(_familyId, patch, ct).ConfigureAwait(true);
                        if (ct.IsCancellationRequested || _closed)
                        {
                            return;
                        }

                        ServerStateChanged = true;
                        // The baseline becomes the trimmed values just sent, so the next
                        // comparison only sees newer edits.
                        _baseline = new DetailsBaseline
                        {
                            Name        = (EditableName ?? string.Empty).Trim(),
                            Category    = (SelectedCategory ?? string.Empty).Trim(),
                            Description = (Description ?? string.Empty).Trim(),
                            SourceUrl   = (WebsiteUrl ?? string.Empty).Trim(),
                            Tags        = CommunityPublishRules.ParseTags(Tags)
                        };
                        _updateFamilyName = _baseline.Name;
                    }

                    // With the text saved and no new file or replacement, there is nothing to
                    // upload.
                    if (!CommunityPublishRules.StartsSubmission(form))
                    {
                        ShowDone(DoneKind.TextSaved);
                        return;
                    }
                }

                // On cancellation or a file error the staged thumbnail is deleted here, because no
                // manifest will own it.
                var (planned, thumb, error) = await PrepareFilesAsync(form, ct).ConfigureAwait(true);
                if (ct.IsCancellationRequested || _closed)
                {
                    TryDelete(thumb);
                    return;
                }
                thumbPath = thumb;
                if (error != null)
                {
                    TryDelete(thumbPath);
                    thumbPath = null;
                    _sendError = error;
                    return;
                }

                StagedStart? start;
                // ChooseStart picks by mode: a first publication sends the full details, while the
                // other modes refer to the existing family id.
                if (CommunityPublishRules.ChooseStart(Mode) == PublishStartCall.StagedFirstPublication)
                {
                    start = await _services.Client.StartFirstPublicationAsync(new CommunityPublishDetails
                    {
                        Name          = (EditableName ?? string.Empty).Trim(),
                        Category      = (SelectedCategory ?? string.Empty).Trim(),
                        Description   = NullIfEmpty(Description),
                        SourceUrl     = NullIfEmpty(WebsiteUrl),
                        RevitVersion  = RevitYear.Normalize(SelectedRevitVersion),
                        Tags          = CommunityPublishRules.ParseTags(Tags)
                    }, ct).ConfigureAwait(true);
                }
                else
                {
                    // The year is sent only with a new .rfa and the changelog only for non-initial
                    // kinds. Initial kinds always replace images and documents.
                    start = await _services.Client.StartSubmissionAsync(_familyId,
                        HasRfa ? RevitYear.Normalize(SelectedRevitVersion) : null,
                        IsInitialKind ? null : NullIfEmpty(Changelog),
                        IsInitialKind || ReplaceImages,
                        IsInitialKind || ReplaceDocuments,
                        ct).ConfigureAwait(true);
                }

                if (ct.IsCancellationRequested || _closed)
                {
                    return;
                }
                ServerStateChanged = true;

                if (!string.IsNullOrEmpty(start?.FamilyId))
                {
                    // A first publication gets its family id from this response.
                    _familyId = start.FamilyId!;
                }

                // The manifest is saved before the upload starts, so an interrupted run can be
                // resumed from the store.
                _manifest = CommunityPublishFiles.BuildManifest(start?.SubmissionId, _familyId, owner, planned);
                _services.Store.Save(_manifest);
                // Ownership of the thumbnail moves to _stagedThumbPath. Clearing the local copy
                // keeps the finally block from deleting it.
                _stagedThumbPath = thumbPath; thumbPath = null;
                // Busy ends before the upload. From here on progress and the sending buttons
                // report state, not the footer.
                IsBusy = false;

                BuildRows();
                Stage = PublishStage.Sending;
                await RunUploadAsync().ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || _closed)
            {
            }
            catch (CommunityApiException ex)
            {
                if (ct.IsCancellationRequested || _closed)
                {
                    return;
                }
                Serilog.Log.Warning(ex, "PublishDialog: Community send refused ({Code})", ex.Code);
                // Server refusals map their code to a message. On these paths the finally block
                // turns IsBusy back to false if it was still true, and that change reruns
                // Recompute, which puts _sendError in the footer.
                _sendError = L(CommunityPublishFlow.ErrorKey(ex.Code));
            }
            catch (Exception ex)
            {
                if (ct.IsCancellationRequested || _closed)
                {
                    return;
                }
                Serilog.Log.Error(ex, "PublishDialog: Community send failed");
                _sendError = L("Comm_Publish_NetworkError");
            }
            finally
            {
                // Runs on every exit. It deletes the thumbnail only if ownership never passed to
                // _stagedThumbPath.
                TryDelete(thumbPath);
                if (!_closed)
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Trims and turns blank into null, so "  " becomes null and " a " becomes "a".
        /// </summary>
        private static string? NullIfEmpty(string? s)
        {
            string t = (s ?? string.Empty).Trim();
            return t.Length == 0 ? null : t;
        }

        /// <summary>Kontrollerar och ordnar filerna för inlämningen: .rfa, miniatyrbild,
        /// bilder och dokument. Returnerar ett felmeddelande i stället för listan när
        /// en fil saknas eller inte godkänns.</summary>
        private async Task<(List<PlannedFile>? Planned, string? Thumb, string? Error)>
            PrepareFilesAsync(CommunityPublishForm form, CancellationToken ct)
        {
            // Steps in order: the .rfa with its hash, a thumbnail from the family preview or the
            // first gallery image, then each image and document checked again. Files may have
            // changed since they were added to the lists. The first failure returns its message;
            // once a thumbnail has been written its path is returned as well, so the caller can
            // delete it.
            PlannedFile? rfa = null;
            PlannedFile? thumb = null;
            string? thumbPath = null;

            if (form.HasRfa)
            {
                var fi = new FileInfo(_familyDocPath);
                if (!fi.Exists)
                {
                    return (null, null, L("Publish_MsgNoFile"));
                }
                var signatureProblem = CommunityPublishFiles.CheckRfa(fi.Name, fi.Length);
                if (signatureProblem != PublishFileProblem.None)
                {
                    return (null, null, FileError(fi.Name, signatureProblem));
                }

                var path = fi.FullName;
                // Hashing a large .rfa runs on the thread pool with the token, so the dialog stays
                // responsive.
                string sha = await Task.Run(() => CommunityPublishFiles.Sha256HexOfFile(path), ct).ConfigureAwait(true);
                rfa = CommunityPublishFiles.Rfa(path, fi.Length, sha);

                // The first gallery image is the cover, and it is the fallback when the family has
                // no preview.
                string? imagePath = Images.Count > 0 ? Images[0].LocalPath : null;
                var (savedThumb, ext) = WriteThumbnail(FamilyPreview, imagePath, _services.StagingDirectory, "thumb");
                thumbPath = savedThumb;
                if (thumbPath is null)
                {
                    return (null, null, L("Comm_Publish_Block_NoThumbnail"));
                }
                var thumbInfo = new FileInfo(thumbPath);
                // The thumbnail WriteThumbnail produced, PNG or JPEG, is checked here against the
                // thumbnail limits.
                if (CommunityPublishFiles.CheckThumbnail(thumbInfo.Name, thumbInfo.Length, ext) != PublishFileProblem.None)
                {
                    return (null, thumbPath, L("Comm_Publish_Block_NoThumbnail"));
                }
                thumb = CommunityPublishFiles.Thumbnail(thumbPath, thumbInfo.Length, ext);
            }

            var images = new List<PlannedFile>();
            if (CommunityPublishRules.SendsImages(form))
            {
                // Images are sent only when SendsImages allows it: initial kinds, or later
                // versions with ReplaceImages ticked.
                foreach (var item in Images)
                {
                    var info = new FileInfo(item.LocalPath);
                    if (!info.Exists)
                    {
                        return (null, thumbPath, FileError(item.FileName, PublishFileProblem.Missing));
                    }
                    string ct2 = CommunityPublishFiles.SniffContentType(CommunityPublishFiles.ReadHead(info.FullName));
                    var problem = CommunityPublishFiles.CheckImage(info.Name, info.Length, ct2);
                    if (problem != PublishFileProblem.None)
                    {
                        return (null, thumbPath, FileError(info.Name, problem));
                    }
                    // The sniffed content type travels with the planned image file.
                    images.Add(CommunityPublishFiles.Image(info.FullName, info.Length, ct2));
                }
            }

            var documents = new List<PlannedFile>();
            if (CommunityPublishRules.SendsDocuments(form))
            {
                foreach (var d in Documents)
                {
                    var info = new FileInfo(d.LocalPath);
                    if (!info.Exists)
                    {
                        return (null, thumbPath, FileError(d.FileName, PublishFileProblem.Missing));
                    }
                    string contentType = CommunityPublishFiles.SniffContentType(CommunityPublishFiles.ReadHead(info.FullName));
                    var problem = CommunityPublishFiles.CheckDocument(info.Name, info.Length, contentType);
                    if (problem != PublishFileProblem.None)
                    {
                        return (null, thumbPath, FileError(info.Name, problem));
                    }
                    documents.Add(CommunityPublishFiles.Document(info.FullName, info.Length));
                }
            }

            // Order arranges the .rfa, the thumbnail, the images and the documents into the
            // sequence stored in the manifest.
            return (CommunityPublishFiles.Order(rfa, thumb, images, documents), thumbPath, null);
        }

        /// <summary>
        /// Puts the file name before the problem text, for example "plan.pdf — " followed by the
        /// localized reason.
        /// </summary>
        private string FileError(string? fileName, PublishFileProblem problem)
        {
            return (fileName ?? string.Empty) + " — " + L(CommunityPublishFlow.FileProblemKey(problem));
        }

        /// <summary>Skriver förhandsbilden (eller reservbilden) som PNG — som JPEG om PNG:n
        /// blir större än 1 MB. Returnerar (sökväg, innehållstyp).</summary>
        private static (string? Path, string? ContentType) WriteThumbnail(ImageSource? preview, string? fallbackImagePath, string directory, string prefix)
        {
            // A missing preview falls back to the given image, decoded at 320 pixels wide. With
            // neither, nothing is written and (null, null) comes back.
            BitmapSource? bmp = preview as BitmapSource;
            if (bmp is null && !string.IsNullOrEmpty(fallbackImagePath))
            {
                bmp = LoadFrozenImage(fallbackImagePath, 320) as BitmapSource;
            }
            if (bmp is null)
            {
                return (null, null);
            }

            System.IO.Directory.CreateDirectory(directory);
            // A new Guid in the name keeps staged files from colliding. The prefix, such as
            // "thumb" or "preview", marks where the file came from.
            string path = System.IO.Path.Combine(directory, $"{prefix}-{Guid.NewGuid():N}.png");
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                png.Save(fs);
            }

            var fi = new FileInfo(path);
            if (fi.Length <= CommunityPublishRules.ThumbMaxBytes)
            {
                return (path, "image/png");
            }

            // When the PNG is too large it is deleted and the image is encoded again as JPEG at
            // quality 80 under the same base name. The JPEG size is not checked here; callers
            // check it.
            TryDelete(path);
            string jpgPath = System.IO.Path.ChangeExtension(path, ".jpg");
            var jpg = new JpegBitmapEncoder { QualityLevel = 80 };
            jpg.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = new FileStream(jpgPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                jpg.Save(fs);
            }

            return (jpgPath, "image/jpeg");
        }

        /// <summary>
        /// Only I/O and access errors are swallowed; other exceptions still reach the caller.
        /// </summary>
        private static void TryDelete(string? path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // --- Uppladdningen ------------------------------------------------

        public bool ShowStopButton => IsSending && IsRunning;

        /// <summary>
        /// Resume is offered only after a stop that can be continued: paused, a retryable error, or
        /// a file that must be replaced.
        /// </summary>
        public bool ShowResumeButton => IsSending && !IsRunning && _manifest != null
            && (_stop == UploadNextStep.Paused || _stop == UploadNextStep.Retry || _stop == UploadNextStep.ReplaceFile);

        /// <summary>
        /// Stays disabled while any failed row still waits for a replacement file, or while a
        /// replacement is in progress.
        /// </summary>
        public bool CanResumeNow => ShowResumeButton && !IsBusy && !FileRows.Any(r => r.IsFailed && r.CanReplace);

        /// <summary>
        /// Cancel is also offered after CancelAndRestart, where resuming is no longer possible.
        /// </summary>
        public bool ShowCancelSubmissionButton => IsSending && !IsRunning && _manifest != null
            && (_stop == UploadNextStep.Paused || _stop == UploadNextStep.Retry || _stop == UploadNextStep.ReplaceFile
                || _stop == UploadNextStep.CancelAndRestart);

        public bool ShowCloseInSending => IsSending && !IsRunning;
        /// <summary>
        /// Offered after a Gone outcome, where the submission no longer exists.
        /// </summary>
        public bool ShowViewContributionsOnStop => IsSending && !IsRunning && _stop == UploadNextStep.Gone;
        /// <summary>
        /// Shows "try again" after a retryable error and "resume upload" otherwise.
        /// </summary>
        public string ResumeButtonText => L(_stop == UploadNextStep.Retry
            ? "Comm_Publish_TryAgain"
            : "Comm_Manage_Action_ResumeUpload");

        public string CancelSubmissionButtonText
        {
            get
            {
                // In resume mode cancelling ends the flow. In other modes it sends the user back
                // to the form to start over.
                return L(Mode == PublishMode.Resume ? "Comm_Publish_CancelSubmission" : "Comm_Publish_CancelAndRestart");
            }
        }

        /// <summary>
        /// These properties depend on IsSending, IsRunning, IsBusy, _stop, _manifest and the row
        /// states, none of which notify them. The resume command's CanExecute is refreshed as well.
        /// </summary>
        private void RaiseSendingButtons()
        {
            OnPropertyChanged(nameof(ShowStopButton));
            OnPropertyChanged(nameof(ShowResumeButton));
            OnPropertyChanged(nameof(CanResumeNow));
            OnPropertyChanged(nameof(ShowCancelSubmissionButton));
            OnPropertyChanged(nameof(ShowCloseInSending));
            OnPropertyChanged(nameof(ShowViewContributionsOnStop));
            OnPropertyChanged(nameof(ResumeButtonText));
            OnPropertyChanged(nameof(CancelSubmissionButtonText));
            ResumeUploadCommand.NotifyCanExecuteChanged();
        }

        private void SetSendStatus(string? text, bool isError)
        {
            SendStatus = text ?? string.Empty;
            SendStatusIsError = isError;
        }

        /// <summary>En rad per fil i manifestets ordning; den första bilden markeras som
        /// förhandsbild.</summary>
        private void BuildRows()
        {
            // The row index equals the manifest index. Rows of files the manifest already confirms
            // start as sent, and overall progress is then recomputed with no file in progress.
            FileRows.Clear();
            if (_manifest?.Files == null)
            {
                return;
            }

            bool imageSeen = false;
            for (int i = 0; i < _manifest.Files.Count; i++)
            {
                var f = _manifest.Files[i];
                string kind = f?.Spec?.Kind ?? string.Empty;
                // Only the first image row gets the preview wording; later images use the plain
                // image wording.
                bool preview = kind == "image" && !imageSeen;
                if (kind == "image")
                {
                    imageSeen = true;
                }
                var row = new UploadFileRowViewModel
                {
                    Index    = i,
                    Kind     = kind,
                    FileName = f?.Spec?.FileName ?? string.Empty,
                    KindText = L(PublishFormat.KindKey(kind, preview))
                };
                if (f != null && f.Confirmed)
                {
                    row.MarkSent();
                }
                FileRows.Add(row);
            }

            UpdateOverall(-1, 0);
        }

        /// <summary>
        /// Rows only move from unsent to sent here, following Confirmed flags in the manifest. The
        /// loop stops at the shorter of the two lists.
        /// </summary>
        private void SyncRowsFromManifest()
        {
            if (_manifest?.Files == null)
            {
                return;
            }

            for (int i = 0; i < FileRows.Count && i < _manifest.Files.Count; i++)
            {
                if (_manifest.Files[i] != null && _manifest.Files[i].Confirmed && !FileRows[i].IsSent)
                {
                    FileRows[i].MarkSent();
                }
            }
        }

        /// <summary>
        /// Progress is bytes done over total bytes. For example, files of 10, 20 and 70 bytes with
        /// the first confirmed and 5 bytes sent of the second give (10 + 5) / 100 = 15%. Negative
        /// lengths count as 0, the in-progress count is capped at the file length, and the result
        /// never exceeds 100.
        /// </summary>
        private void UpdateOverall(int currentIndex, long currentSent)
        {
            if (_manifest?.Files == null || _manifest.Files.Count == 0)
            {
                OverallPercent = 0;
                return;
            }

            long total = 0;
            long done = 0;
            for (int i = 0; i < _manifest.Files.Count; i++)
            {
                var f = _manifest.Files[i];
                if (f == null)
                {
                    continue;
                }
                total += Math.Max(0, f.Length);
                if (f.Confirmed)
                {
                    done += Math.Max(0, f.Length);
                }
                else if (i == currentIndex)
                {
                    done += Math.Max(0, Math.Min(currentSent, f.Length));
                }
            }

            OverallPercent = total > 0 ? Math.Min(100, done * 100.0 / total) : 0;
        }

        /// <summary>
        /// Runs on the dispatcher. Reports from an older run, after close, or after the run ended
        /// are dropped, so a late report cannot overwrite the final state.
        /// </summary>
        private void ApplyProgress(UploadProgress? p, int generation)
        {
            if (_closed || p is null || generation != _runGeneration || !IsRunning)
            {
                return;
            }
            SyncRowsFromManifest();

            // An index outside the rows is ignored, and a row already sent keeps its state.
            if (p.FileIndex >= 0 && p.FileIndex < FileRows.Count)
            {
                var row = FileRows[p.FileIndex];
                if (!row.IsSent)
                {
                    row.SetProgress(p.Sent, p.Total);
                }
            }

            UpdateOverall(p.FileIndex, p.Sent);
            // The status counts files from 1, so index 2 of 5 reads as file 3 of 5.
            SetSendStatus(LFc("Comm_Publish_SendingFile", p.FileIndex + 1, p.FileCount, p.FileName), false);
        }

        /// <summary>
        /// Wrapper for runs started without awaiting or from the resume command; any exception is
        /// logged instead of being lost.
        /// </summary>
        private async Task RunUploadSafeAsync()
        {
            try
            {
                await RunUploadAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: upload run failed");
            }
        }

        /// <summary>
        /// Nothing runs without a manifest and an uploader, or after close or a guard trip. Unsent
        /// rows go back to waiting except failed rows that wait for a replacement. Clearing _stop
        /// hides the stop-state buttons, and the new generation makes reports from earlier runs
        /// stale.
        /// </summary>
        private async Task RunUploadAsync()
        {
            if (_manifest == null || _uploader == null || _closed || _guard.Tripped)
            {
                return;
            }

            _runCts?.Dispose();
            _runCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);

            foreach (var r in FileRows)
            {
                if (!r.IsSent)
                {
                    if (!r.IsFailed || !r.CanReplace)
                    {
                        r.MarkWaiting();
                    }
                }
            }
            _stop = null;
            int generation = ++_runGeneration;
            IsRunning = true;
            SetSendStatus(L("Comm_Publish_Sending"), false);

            UploadOutcome? outcome;
            try
            {
                // Exceptions from the uploader are not caught here; they reach the caller. The
                // finally block still ends the running state.
                outcome = await _uploader.RunAsync(_manifest, new ProgressRelay(this, generation), _runCts.Token).ConfigureAwait(true);
            }
            finally
            {
                if (!_closed)
                {
                    IsRunning = false;
                }
            }

            // After close or an account change the outcome is ignored, so no state or buttons
            // change.
            if (_closed || _guard.Tripped)
            {
                return;
            }
            HandleOutcome(outcome);
        }

        /// <summary>
        /// Finds the row of the failed file. The index reported last is tried first and used only
        /// if that file is unconfirmed and carries the failed name. Otherwise the first unconfirmed
        /// row with that name is taken, so with duplicate names the earliest one is chosen.
        /// </summary>
        private UploadFileRowViewModel? FailedRow(UploadOutcome? o)
        {
            if (o is null || _manifest is null || string.IsNullOrEmpty(o.FailedFileName))
            {
                return null;
            }
            int last = Volatile.Read(ref _lastIndex);
            if (last >= 0 && last < FileRows.Count && last < _manifest.Files.Count
                && !_manifest.Files[last].Confirmed && FileRows[last].FileName == o.FailedFileName)
            {
                return FileRows[last];
            }
            for (int i = 0; i < FileRows.Count && i < _manifest.Files.Count; i++)
            {
                if (!_manifest.Files[i].Confirmed && FileRows[i].FileName == o.FailedFileName)
                {
                    return FileRows[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Syncs the rows, resets overall progress and classifies the outcome into _stop, then
        /// updates rows, status and buttons for that step.
        /// </summary>
        private void HandleOutcome(UploadOutcome? o)
        {
            SyncRowsFromManifest();
            UpdateOverall(-1, 0);
            UploadNextStep step = CommunityPublishFlow.Classify(o);
            _stop = step;
            var row = FailedRow(o);
            string? code = o?.Error?.Code;

            switch (step)
            {
                // Success marks every row sent, deletes the staged thumbnail and staged images,
                // and moves to the done page without refreshing the sending buttons.
                case UploadNextStep.Success:
                    ServerStateChanged = true;
                    foreach (var r in FileRows)
                    {
                        r.MarkSent();
                    }
                    OverallPercent = 100;
                    DeleteStagedFiles(true);
                    ShowDone(DoneKind.Submitted);
                    return;

                // Rows caught mid-transfer go back to waiting, so a resume starts them again.
                case UploadNextStep.Paused:
                    foreach (var r in FileRows)
                    {
                        if (r.IsSending)
                        {
                            r.MarkWaiting();
                        }
                    }
                    SetSendStatus(L("Comm_Publish_Paused"), false);
                    break;

                case UploadNextStep.ReplaceFile:
                    // A file of a replaceable kind waits for the user to pick a new one. Otherwise
                    // the step becomes CancelAndRestart, because the upload cannot go on.
                    bool canReplace = row is not null && CommunityPublishFlow.IsReplaceableKind(row.Kind);
                    row?.MarkFailed(L(CommunityPublishFlow.ErrorKey(code)), canReplace);
                    if (canReplace)
                    {
                        SetSendStatus(L("Comm_Publish_ReplaceHint"), true);
                    }
                    else
                    {
                        _stop = UploadNextStep.CancelAndRestart;
                        SetSendStatus(L(CommunityPublishFlow.ErrorKey(code)) + " " + L("Comm_Publish_RestartNeeded"), true);
                    }
                    break;

                case UploadNextStep.CancelAndRestart:
                    string message;
                    // A local file that changed or disappeared names that file on its row. An
                    // incomplete submission lists each distinct missing part once. Any other code
                    // marks the failed row.
                    if (o!.LocalFileCheck != ResumeCheck.Ok)
                    {
                        message = LFc(o.LocalFileCheck == ResumeCheck.FileChanged ? "Comm_Publish_LocalChanged" : "Comm_Publish_LocalMissing",
                            o.FailedFileName ?? string.Empty);
                        row?.MarkFailed(message, false);
                    }
                    else if (code == "submission_incomplete")
                    {
                        var missing = (o.Error!.Missing ?? Array.Empty<string>())
                            .Select(m => L(CommunityPublishFlow.MissingKey(m)))
                            .Distinct().ToList();
                        message = L(CommunityPublishFlow.ErrorKey(code))
                            + (missing.Count > 0 ? " " + string.Join(" ", missing) : string.Empty);
                    }
                    else
                    {
                        message = L(CommunityPublishFlow.ErrorKey(code));
                        row?.MarkFailed(message, false);
                    }
                    SetSendStatus(message + " " + L("Comm_Publish_RestartNeeded"), true);
                    break;

                // The submission no longer exists on the server, so its resume record and staged
                // files are removed.
                case UploadNextStep.Gone:
                    TryDeleteManifest(_manifest?.SubmissionId);
                    DeleteStagedFiles(true);
                    SetSendStatus(L("Comm_Publish_Gone"), true);
                    break;

                // Without a server error this is taken as a network problem.
                default:
                    string text = o?.Error != null ? L(CommunityPublishFlow.ErrorKey(code))
                        : L("Comm_Publish_NetworkError");
                    row?.MarkFailed(text, false);
                    SetSendStatus(text, true);
                    break;
            }

            RaiseSendingButtons();
        }

        /// <summary>Tar bort de filer som dialogen själv lagt i mellanlagringsmappen
        /// (miniatyrbilder, och bilder om <paramref name="includeImages"/>).</summary>
        private void DeleteStagedFiles(bool includeImages)
        {
            // The staged thumbnail path is deleted first. After that, only manifest files under
            // the staging root are touched, so a user's own images elsewhere are never deleted.
            TryDelete(_stagedThumbPath);
            _stagedThumbPath = null;
            if (_manifest?.Files == null)
            {
                return;
            }

            string stagingRoot;
            try
            {
                // The trailing separator makes a sibling folder that only shares the prefix fail
                // the StartsWith test.
                stagingRoot = Path.GetFullPath(_services.StagingDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "PublishDialog: staging path failed");
                return;
            }

            foreach (var file in _manifest.Files)
            {
                if (file != null && !string.IsNullOrEmpty(file.LocalPath)
                    && file.LocalPath.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                {
                    string? kind = file.Spec?.Kind;
                    if (kind == "thumb" || (includeImages && kind == "image"))
                    {
                        TryDelete(file.LocalPath);
                    }
                }
            }
        }

        /// <summary>
        /// Only I/O and access errors are logged and swallowed; any other failure propagates.
        /// </summary>
        private void TryDeleteManifest(string? submissionId)
        {
            try
            {
                if (!string.IsNullOrEmpty(submissionId))
                {
                    _services.Store?.Delete(submissionId);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Serilog.Log.Warning(ex, "PublishDialog: deleting the resume record failed");
            }
        }

        /// <summary>
        /// Cancelling the run token ends the uploader's run, and its outcome is then handled by
        /// HandleOutcome.
        /// </summary>
        [RelayCommand]
        private void StopUpload()
        {
            try { _runCts?.Cancel(); } catch (ObjectDisposedException) { }
        }

        [RelayCommand(CanExecute = nameof(CanResumeNow))]
        private async Task ResumeUpload()
        {
            // Checked again because the command can be invoked after the state has changed.
            if (!CanResumeNow)
            {
                return;
            }
            await RunUploadSafeAsync().ConfigureAwait(true);
        }

        /// <summary>Ersätter en fil som servern avvisat med en ny fil av samma slag;
        /// för en .rfa byggs även miniatyrbilden om.</summary>
        [RelayCommand]
        private async Task ReplaceRowFile(UploadFileRowViewModel? row)
        {
            // Stops unless the row allows replacement, a manifest exists, the dialog is open and
            // the guard has not tripped. The index must also be inside the manifest. Each kind has
            // its own picker and check; cancelling a picker simply returns.
            if (row is null || !row.CanReplace || _manifest is null || _closed || _guard.Tripped)
            {
                return;
            }
            if (row.Index < 0 || row.Index >= _manifest.Files.Count)
            {
                return;
            }

            try
            {
                PlannedFile planned;
                switch (row.Kind)
                {
                    case "image":
                    {
                        var path = _dialogs?.ShowOpenFilePicker(
                            L("Comm_Publish_PickImageTitle"),
                            L("Comm_Publish_PickImageFilter"));
                        if (string.IsNullOrEmpty(path))
                        {
                            return;
                        }
                        var item = TryMakeImage(path!, out var problem);
                        if (item == null)
                        {
                            row.ErrorText = L(CommunityPublishFlow.FileProblemKey(problem));
                            return;
                        }
                        // The new file has already passed TryMakeImage's checks, so its sniffed
                        // content type is reused.
                        planned = CommunityPublishFiles.Image(item.LocalPath, item.Length, item.ContentType);
                        break;
                    }
                    case "document":
                    {
                        var path = _dialogs?.ShowOpenFilePicker(L("Publish_PickPdfTitle"), "PDF (*.pdf)|*.pdf");
                        if (string.IsNullOrEmpty(path))
                        {
                            return;
                        }
                        var fi = new FileInfo(path!);
                        var problem = fi.Exists
                            ? CommunityPublishFiles.CheckDocument(fi.Name, fi.Length,
                                CommunityPublishFiles.SniffContentType(CommunityPublishFiles.ReadHead(fi.FullName)))
                            : PublishFileProblem.Missing;
                        if (problem != PublishFileProblem.None)
                        {
                            row.ErrorText = L(CommunityPublishFlow.FileProblemKey(problem));
                            return;
                        }
                        planned = CommunityPublishFiles.Document(fi.FullName, fi.Length);
                        break;
                    }
                    case "rfa":
                    {
                        var path = _dialogs?.ShowOpenFilePicker(
                            L("Comm_Publish_PickRfaTitle"),
                            L("Comm_Publish_PickRfaFilter"));
                        if (string.IsNullOrEmpty(path))
                        {
                            return;
                        }
                        var fi = new FileInfo(path!);
                        var problem = fi.Exists
                            ? CommunityPublishFiles.CheckRfa(fi.Name, fi.Length)
                            : PublishFileProblem.Missing;
                        if (problem != PublishFileProblem.None)
                        {
                            row.ErrorText = L(CommunityPublishFlow.FileProblemKey(problem));
                            return;
                        }
                        var full = fi.FullName;
                        // Only the .rfa path turns busy, while its hash is computed on the thread
                        // pool; the finally block ends the busy state.
                        IsBusy = true;
                        string sha = await Task.Run(() => CommunityPublishFiles.Sha256HexOfFile(full), _lifetime.Token)
                            .ConfigureAwait(true);
                        planned = CommunityPublishFiles.Rfa(full, fi.Length, sha);
                        break;
                    }
                    default:
                        return;
                }

                if (_closed || _guard.Tripped)
                {
                    return;
                }
                // The manifest entry is replaced before the thumbnail work, so for an .rfa the new
                // thumbnail and the new file end up in the same saved manifest.
                CommunityPublishFiles.ReplaceFile(_manifest, row.Index, planned);
                string? staleThumb = null;
                if (row.Kind == "rfa")
                {
                    staleThumb = await ReplaceThumbnailForAsync(planned.LocalPath!).ConfigureAwait(true);
                }
                if (_closed || _guard.Tripped)
                {
                    return;
                }
                // The store is saved only after both replacements. The old thumbnail is deleted
                // after the save, so the saved manifest never points at a deleted file.
                _services.Store.Save(_manifest);
                TryDelete(staleThumb);

                row.FileName = _manifest.Files[row.Index].Spec.FileName;
                row.MarkWaiting();
                // The ready message appears only when no other row still waits for a replacement.
                if (!FileRows.Any(r => r.IsFailed && r.CanReplace))
                {
                    SetSendStatus(L("Comm_Publish_ReplacedReady"), false);
                }
                UpdateOverall(-1, 0);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: replacing a refused file failed");
                row.ErrorText = L("Comm_Publish_NetworkError");
            }
            finally
            {
                if (!_closed)
                {
                    IsBusy = false;
                }
                RaiseSendingButtons();
            }
        }

        /// <summary>Bygger en ny miniatyrbild för den ersatta .rfa-filen och returnerar
        /// sökvägen till den tidigare mellanlagrade miniatyrbilden.</summary>
        private async Task<string?> ReplaceThumbnailForAsync(string rfaPath)
        {
            // Without a thumbnail entry there is nothing to rebuild, and null tells the caller
            // there is nothing to delete.
            int thumbIndex = _manifest!.Files.FindIndex(f => f?.Spec?.Kind == "thumb");
            if (thumbIndex < 0)
            {
                return null;
            }

            ImageSource? preview = null;
            try
            {
                if (_thumbs is not null)
                {
                    // The shell thumbnail of the new .rfa is asked for at 256 pixels. Failure is
                    // only logged, and the first manifest image then serves as the fallback.
                    preview = await _thumbs.GetThumbnailAsync(rfaPath, 256).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "PublishDialog: preview of the replacement .rfa failed");
            }
            if (_closed || _guard.Tripped || _manifest is null)
            {
                return null;
            }

            string? imagePath = _manifest.Files.FirstOrDefault(f => f?.Spec?.Kind == "image")?.LocalPath;
            var (path, ext) = WriteThumbnail(preview, imagePath, _services.StagingDirectory, "thumb");
            if (path is null)
            {
                return null;
            }
            var fi = new FileInfo(path);
            CommunityPublishFiles.ReplaceFile(_manifest, thumbIndex, CommunityPublishFiles.Thumbnail(path, fi.Length, ext));

            // The previous thumbnail is handed back instead of deleted here, so the caller deletes
            // it after the manifest is saved.
            string? staleThumb = _stagedThumbPath;
            _stagedThumbPath = path;
            // The thumbnail row is reset to waiting so it is uploaded again.
            if (thumbIndex < FileRows.Count)
            {
                FileRows[thumbIndex].FileName = _manifest.Files[thumbIndex].Spec.FileName;
                FileRows[thumbIndex].MarkWaiting();
            }
            return staleThumb;
        }

        /// <summary>Avbryter den pågående inlämningen på servern. I läget Återuppta
        /// stängs flödet; annars återgår dialogen till formuläret.</summary>
        [RelayCommand]
        private async Task CancelSubmission()
        {
            // In Resume mode the user must confirm. After the modal question, the manifest must
            // still exist and still belong to the same submission, because state can change while
            // the question is open.
            if (_manifest is null || _closed || _guard.Tripped || !_services.CanSend)
            {
                return;
            }

            string submissionId = _manifest.SubmissionId;
            if (Mode == PublishMode.Resume)
            {
                bool confirmed;
                try
                {
                    confirmed = CancelSubmissionConfirmation.Ask(_resumeFamily, _updateFamilyName);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "PublishDialog: cancel confirmation failed");
                    confirmed = false;
                }
                if (!confirmed || _closed || _guard.Tripped || _manifest == null
                    || !string.Equals(_manifest.SubmissionId, submissionId, StringComparison.Ordinal))
                {
                    return;
                }
            }

            try
            {
                IsBusy = true;
                RaiseSendingButtons();
                try
                {
                    await _services.Client.CancelSubmissionAsync(submissionId, _lifetime.Token).ConfigureAwait(true);
                }
                catch (CommunityApiException ex) when (ex.Code == "submission_not_active" || ex.Code == "submission_not_found")
                {
                    Serilog.Log.Information("PublishDialog: submission {Id} already gone ({Code})", submissionId, ex.Code);
                }
                if (_closed || _guard.Tripped)
                {
                    return;
                }
                ServerStateChanged = true;

                TryDeleteManifest(submissionId);
                // Staged images are deleted only in Resume mode. In other modes the form's gallery
                // may still list a staged preview image, which the next send needs.
                DeleteStagedFiles(includeImages: Mode == PublishMode.Resume);
                _manifest = null;
                _stop = null;
                FileRows.Clear();

                if (Mode == PublishMode.Resume)
                {
                    ShowDone(DoneKind.Cancelled);
                    return;
                }

                // A cancelled first publication forgets the family id from its start response.
                if (Mode == PublishMode.FirstPublication)
                {
                    _familyId = null;
                }
                // Back on the form the licence must be accepted again. The footer is set after
                // Recompute, so the cancellation notice replaces the validation text.
                LicenceAccepted = false;
                Stage = PublishStage.Form;
                _sendError = null;
                Recompute();
                FooterMessage = L("Comm_Publish_CancelledRestart");
                FooterMessageIsOk = false;
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (CommunityApiException ex)
            {
                if (_closed)
                {
                    return;
                }
                Serilog.Log.Warning(ex, "PublishDialog: cancel submission refused ({Code})", ex.Code);
                SetSendStatus(L(CommunityPublishFlow.ErrorKey(ex.Code)), true);
            }
            catch (Exception ex)
            {
                if (_closed)
                {
                    return;
                }
                Serilog.Log.Error(ex, "PublishDialog: cancel submission failed");
                SetSendStatus(L("Comm_Publish_NetworkError"), true);
            }
            finally
            {
                if (!_closed)
                {
                    IsBusy = false;
                }
                RaiseSendingButtons();
            }
        }

        /// <summary>
        /// A first publication can open its contributions only after the server has returned a
        /// family id.
        /// </summary>
        public bool CanViewContributions => !string.IsNullOrEmpty(_familyId) || Mode != PublishMode.FirstPublication;

        /// <summary>
        /// Uses the edited name, or the server name when the edited name is blank. The body text
        /// depends on the kind, and a submitted family gets a notification sentence when moderation
        /// notifications are on.
        /// </summary>
        private void ShowDone(DoneKind kind)
        {
            string name = (EditableName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                name = _updateFamilyName ?? string.Empty;
            }

            switch (kind)
            {
                case DoneKind.TextSaved:
                    DoneTitle = L("Comm_Publish_DoneTextTitle");
                    DoneBody = LFc(_familyOnline ? "Comm_Publish_DoneTextBody" : "Comm_Publish_DoneTextBodyOffline", name);
                    DoneIsSuccess = true;
                    break;
                case DoneKind.Cancelled:
                    DoneTitle = L("Comm_Publish_DoneCancelledTitle");
                    DoneBody = LFc("Comm_Publish_DoneCancelledBody", name);
                    DoneIsSuccess = false;
                    break;
                default:
                    DoneTitle = L("Comm_Publish_DoneTitle");
                    DoneBody = LFc("Comm_Publish_DoneBody", name) + (ModerationNotificationsOn() ? " " + Lc("Comm_Publish_DoneNotify") : string.Empty);
                    DoneIsSuccess = true;
                    break;
            }
            OnPropertyChanged(nameof(CanViewContributions));
            Stage = PublishStage.Done;
        }

        /// <summary>
        /// If the preference cannot be read, the notification sentence is left out.
        /// </summary>
        private static bool ModerationNotificationsOn()
        {
            try { return CloudNotificationPreferences.ShowModeration; }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "PublishDialog: reading the moderation-notification preference failed");
                return false;
            }
        }

        /// <summary>
        /// Records that the caller should open the management view for this family, then closes.
        /// </summary>
        [RelayCommand]
        private void ViewContributions()
        {
            ShowManageRequested = true;
            ShowManageFamilyId = _familyId ?? string.Empty;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private void Close()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each lookup happens at call time. The message properties below are computed, so they
        /// follow the language active when they are read.
        /// </summary>
        private static string L(string key) => Lordador.UI.Helpers.LocalizationService.GetString(key);
        private static string DefaultPdfLabel => L("Publish_PdfDefaultLabel");
        private static string MsgNoImage => L("Publish_MsgNoImage");
        private static string MsgNoRevitVersion => L("Publish_MsgNoRevitVersion");
        private static string MsgConfirmOwnership => L("Publish_MsgConfirmOwnership");
        private static string MsgReady => L("Publish_MsgReady");
        private static string MsgPublishing => L("Publish_MsgPublishing");
        private static string MsgPublished => L("Publish_MsgPublished");
        private static string MsgSubmitted => L("Publish_MsgSubmitted");
        private static string MsgNoFile => L("Publish_MsgNoFile");
        private static string MsgPdfTooBig => L("Publish_MsgPdfTooBig");

        // --- Konstruktorer ------------------------------------------------

        public PublishDialogViewModel()
            : this(null!, null!, null!, null!, null, null)
        {
        }

        /// <summary>
        /// Public entry for the local browser. It passes no Community services, so the private
        /// constructor resolves them. The parameterless constructor also comes through here with
        /// nulls, and the family file name then falls back to DefaultFamilyFileName and the
        /// category to an empty string.
        /// </summary>
        public PublishDialogViewModel(string familyDocPath, string familyFileName, string category, string revitVersion, IDalrebexApiClient? api, IDialogService? dialogs)
            : this(familyDocPath, familyFileName, category, revitVersion, api, dialogs, null)
        {
        }

        /// <summary>
        /// Setup for a first publication from the local browser. The file name comes from the
        /// argument or the path and always ends in ".rfa". The year comes from the given version or
        /// the running Revit, and organization scope is allowed only with the team-governance
        /// module entitlement.
        /// </summary>
        private PublishDialogViewModel(string familyDocPath, string familyFileName, string category, string revitVersion, IDalrebexApiClient? api, IDialogService? dialogs, CommunityPublishServices? community)
            : this(PublishMode.FirstPublication, dialogs, community ?? CommunityPublishServices.Resolve(), false)
        {
            _familyDocPath = familyDocPath ?? string.Empty;
            _api = api;

            // A blank name falls back to the file name of the path. For example, "Basin" becomes
            // "Basin.rfa" and the editable name "Basin".
            string sourceName = familyFileName;
            if (string.IsNullOrWhiteSpace(sourceName) && !string.IsNullOrEmpty(_familyDocPath))
            {
                sourceName = Path.GetFileName(_familyDocPath);
            }
            FamilyFileName = NormalizeFamilyFileName(sourceName);
            EditableName = Path.GetFileNameWithoutExtension(FamilyFileName);

            Category = category?.Trim() ?? string.Empty;
            string initialYear = RevitYear.DefaultPublishChoice(revitVersion);
            // The backing field is written directly, so OnSelectedRevitVersionChanged does not run
            // before setup is finished. Origin is Preferences when a year was found and None
            // otherwise.
            _selectedRevitVersion = initialYear.Length > 0 ? initialYear : RevitYear.DefaultPublishChoice(RevitContext.VersionNumber);
            _revitYearOrigin = _selectedRevitVersion.Length > 0 ? RevitYearOrigin.Preferences : RevitYearOrigin.None;
            _revitYearPrefill = _selectedRevitVersion;

            var licenseService = ServiceLocator.GetServiceOrDefault<ILicenseService>();
            CanPublishToOrg = licenseService is not null && licenseService.IsModuleEntitled("smartbrowse.team_governance");
            // Without the entitlement the scope is held at Community.
            if (!CanPublishToOrg)
            {
                Scope = PublishTarget.Community;
            }

            RefreshFileCaption();
            _ = LoadFamilyPreviewAsync();
            Recompute();
        }

        /// <summary>
        /// Shared core of every constructor: it stores mode, dialogs and services, looks up the
        /// shell thumbnail service, and runs InitCommunity.
        /// </summary>
        private PublishDialogViewModel(PublishMode mode, IDialogService? dialogs, CommunityPublishServices? community, bool fromCommunityWindow)
        {
            Mode = mode;
            _dialogs = dialogs;
            _fromCommunityWindow = fromCommunityWindow;
            _services = community ?? new CommunityPublishServices();
            _thumbs = ServiceLocator.GetServiceOrDefault<IShellThumbnailService>();
            InitCommunity();
        }

        /// <summary>
        /// Same as the public local-browser constructor, with an explicit services bundle.
        /// </summary>
        public static PublishDialogViewModel ForLocalBrowser(string familyDocPath, string familyFileName, string category, string revitVersion, IDalrebexApiClient? api, IDialogService? dialogs, CommunityPublishServices? community = null)
        {
            return new PublishDialogViewModel(familyDocPath, familyFileName, category, revitVersion, api, dialogs, community);
        }

        /// <summary>Läser familjens förhandsbild i bakgrunden; utan egen vald bild blir
        /// den även standardbilden.</summary>
        private async Task LoadFamilyPreviewAsync()
        {
            try
            {
                // The path is captured before the await. If the source changes while the thumbnail
                // loads, the result is dropped instead of being shown for the wrong file.
                string path = _familyDocPath;
                if (_thumbs is null || string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return;
                }
                ImageSource? image = await _thumbs.GetThumbnailAsync(path, 256).ConfigureAwait(true);
                if (image is null)
                {
                    return;
                }
                if (!string.Equals(path, _familyDocPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                FamilyPreview = image;
                // While the user has not picked an image, the preview becomes the organization
                // image, marked as the family default so it cannot be removed.
                if (string.IsNullOrEmpty(_imagePath))
                {
                    ImageIsFamilyDefault = true;
                    UploadedImage = image;
                    ImageFileName = FamilyFileName;
                    HasImage = true;
                    Recompute();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "PublishDialog: family preview load failed");
            }
        }

        public bool HasFamilyPreview => FamilyPreview is not null;

        /// <summary>
        /// Because this is false, the organization check in Recompute never blocks on a missing
        /// image.
        /// </summary>
        public bool ImageRequired => false;

        public bool IsCommunity => Scope == PublishTarget.Community;
        public bool IsOrganization => Scope == PublishTarget.Organization;

        /// <summary>
        /// Update and resume modes show the family name. Otherwise the wording depends on the
        /// window and the scope.
        /// </summary>
        public string SubtitleText
        {
            get
            {
                if (IsUpdateMode || Mode == PublishMode.Resume)
                {
                    return _updateFamilyName ?? string.Empty;
                }
                if (_fromCommunityWindow)
                {
                    return L("Comm_Publish_Subtitle");
                }
                return L(Scope == PublishTarget.Community ? "Publish_SubtitleCommunity" : "Publish_SubtitleOrg");
            }
        }

        public bool CanPublishToOrg { get; private set; }

        /// <summary>
        /// The family default image cannot be removed; only a picked image can.
        /// </summary>
        public bool CanRemoveImage => HasImage && !ImageIsFamilyDefault;

        /// <summary>
        /// Organization flow: the picked image replaces the preview at full size. Setting HasImage
        /// reruns Recompute.
        /// </summary>
        [RelayCommand]
        private void AddImage()
        {
            try
            {
                string? path = _dialogs?.ShowOpenFilePicker(L("Publish_PickImageTitle"), L("Publish_PickImageFilter"));
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                _imagePath = path;
                ImageFileName = Path.GetFileName(path);
                UploadedImage = LoadFrozenImage(path);
                ImageIsFamilyDefault = false;
                HasImage = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: add image failed");
            }
        }

        /// <summary>
        /// Removing a picked image falls back to the family preview when there is one; otherwise
        /// the image slot becomes empty.
        /// </summary>
        [RelayCommand]
        private void RemoveImage()
        {
            if (FamilyPreview is not null)
            {
                _imagePath = null;
                ImageFileName = FamilyFileName;
                UploadedImage = FamilyPreview;
                ImageIsFamilyDefault = true;
                HasImage = true;
                return;
            }

            HasImage = false;
            ImageFileName = null;
            UploadedImage = null;
            ImageIsFamilyDefault = false;
            _imagePath = null;
        }

        /// <summary>Läser in en bild helt och fryser den, så att filen inte hålls låst.</summary>
        private static ImageSource? LoadFrozenImage(string path, int decodeWidth = 0)
        {
            // With OnLoad the file is fully read during EndInit, and Freeze makes the bitmap
            // usable from any thread. new Uri(path) needs an absolute path; on any failure the
            // result is null.
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeWidth > 0)
                {
                    image.DecodePixelWidth = decodeWidth;
                }
                image.UriSource = new Uri(path);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "PublishDialog: load uploaded image failed");
                return null;
            }
        }

        /// <summary>
        /// Sizes are in MiB. For example, 1,572,864 bytes is 1.5 and is labelled with the name,
        /// "1.5" and the MB unit. A file above the limit only sets an error hint.
        /// </summary>
        [RelayCommand]
        private void AddPdf()
        {
            try
            {
                string? path = _dialogs?.ShowOpenFilePicker(L("Publish_PickPdfTitle"), "PDF (*.pdf)|*.pdf");
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                double sizeMb = new FileInfo(path!).Length / (1024.0 * 1024.0);
                if (sizeMb > MaxPdfSizeMb)
                {
                    PdfHint = MsgPdfTooBig;
                    PdfHintIsError = true;
                    return;
                }

                _pdfPath = path;
                HasPdf = true;
                PdfLabel = Path.GetFileName(path!) + " · " + sizeMb.ToString("0.#", CultureInfo.InvariantCulture) + " " + SizeUnits.MB;
                PdfHint = string.Empty;
                PdfHintIsError = false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: add PDF failed");
            }
        }

        /// <summary>
        /// Goes back to the default label and clears any hint.
        /// </summary>
        [RelayCommand]
        private void RemovePdf()
        {
            HasPdf = false;
            _pdfPath = null;
            PdfLabel = DefaultPdfLabel;
            PdfHint = string.Empty;
            PdfHintIsError = false;
        }

        /// <summary>
        /// Community scope uses RecomputeCommunity. The organization path needs a year and the
        /// ownership confirmation; the image test always passes. Footer priority: image, year,
        /// ownership, then ready. Exceptions are logged so a binding update never throws.
        /// </summary>
        private void Recompute()
        {
            try
            {
                if (IsCommunity)
                {
                    RecomputeCommunity();
                    return;
                }

                bool hasImage = HasImage || !ImageRequired;
                bool hasYear = !string.IsNullOrEmpty(SelectedRevitVersion);
                CanPublish = hasImage && hasYear && OwnershipConfirmed && !IsBusy;

                if (_published)
                {
                    return;
                }

                // A failed publish keeps its message until the form is edited (OnFormEdited).
                if (_sendError != null)
                {
                    FooterMessage = _sendError;
                    FooterMessageIsOk = false;
                    return;
                }

                FooterMessage = !hasImage
                    ? MsgNoImage
                    : !hasYear
                        ? MsgNoRevitVersion
                        : !OwnershipConfirmed
                            ? MsgConfirmOwnership
                            : MsgReady;
                FooterMessageIsOk = CanPublish;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: validation recompute failed");
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// CanExecute follows CanPublish. Scope decides between the Community send and the
        /// organization publish.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPublish))]
        private async Task Publish()
        {
            if (IsCommunity)
            {
                await SendCommunityAsync().ConfigureAwait(true);
                return;
            }

            await PublishOrganizationAsync().ConfigureAwait(true);
        }

        /// <summary>Publicering via den befintliga publiceringstjänsten (organisationens
        /// bibliotek).</summary>
        private async Task PublishOrganizationAsync()
        {
            // Without an API client the dialog just closes. A missing family file is reported in
            // the footer before anything else happens.
            if (_api is null)
            {
                RequestClose?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (string.IsNullOrEmpty(_familyDocPath) || !File.Exists(_familyDocPath))
            {
                FooterMessage = MsgNoFile;
                FooterMessageIsOk = false;
                return;
            }

            string? tempImage = null;
            try
            {
                IsBusy = true;
                FooterMessage = MsgPublishing;
                FooterMessageIsOk = true;

                // With no picked image the family preview is saved to a temporary PNG, which the
                // finally block deletes. If there is no preview, nothing is saved and the image
                // path is sent empty.
                if (string.IsNullOrEmpty(_imagePath))
                {
                    string fileNameBase = EditableName ?? FamilyFileName;
                    tempImage = SaveThumbToTemp(FamilyPreview!, fileNameBase);
                }

                // A blank edited name falls back to the file name without its extension.
                string name = string.IsNullOrWhiteSpace(EditableName)
                    ? Path.GetFileNameWithoutExtension(FamilyFileName)
                    : EditableName.Trim();
                var request = new PublishRequest
                {
                    FamilyDocPath = _familyDocPath,
                    ImagePath     = _imagePath ?? tempImage ?? string.Empty,
                    PdfPath       = _pdfPath ?? string.Empty,
                    Name          = name,
                    Category      = SelectedCategory,
                    RevitVersion  = SelectedRevitVersion,
                    Description   = Description ?? string.Empty,
                    SourceUrl     = (WebsiteUrl ?? string.Empty).Trim(),
                    Tags          = Tags ?? string.Empty,
                    Scope         =
                        Scope == PublishTarget.Community ? PublishScope.Community : PublishScope.Organization,
                    CopyrightDeclared = OwnershipConfirmed
                };

                string familyId = await _api.PublishAsync(request).ConfigureAwait(true);
                // From here Recompute leaves the success footer in place. An organization publish
                // also tells open browser windows that the library changed.
                _published = true;
                FooterMessage = request.Scope == PublishScope.Community ? MsgSubmitted : MsgPublished;
                FooterMessageIsOk = true;
                Serilog.Log.Information("PublishDialog: published {Name} → {Id} (scope {Scope})", request.Name, familyId, request.Scope);
                if (request.Scope == PublishScope.Organization)
                {
                    BrowserWindowManager.NotifyOrgLibraryChanged();
                }

                bool submittedForReview = request.Scope == PublishScope.Community;
                string success = submittedForReview
                    ? string.Format(L("Publish_SuccessBodyPending"), request.Name)
                    : string.Empty;
                if (!submittedForReview)
                {
                    string? orgName = null;
                    // The organization name is looked up for a friendlier message, with a 5-second
                    // limit. Any failure falls back to the generic wording.
                    try
                    {
                        var org = ServiceLocator.GetServiceOrDefault<IOrgLibraryClient>();
                        if (org is not null)
                        {
                            using var orgTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                            var info = await org.GetOrgAsync(orgTimeout.Token).ConfigureAwait(true);
                            if (!string.IsNullOrWhiteSpace(info?.Name))
                            {
                                orgName = info!.Name.Trim();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Debug(ex, "PublishDialog: org name lookup failed — using generic wording");
                    }
                    success = orgName != null
                        ? string.Format(L("Publish_SuccessBodyOrgNamed"), request.Name, orgName)
                        : string.Format(L("Publish_SuccessBodyOrg"), request.Name);
                }
                _dialogs?.ShowInfo(
                    L(submittedForReview ? "Publish_SubmittedTitle" : "Publish_SuccessTitle"),
                    success);
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            catch (PublishQuotaExceededException quotaEx)
            {
                Serilog.Log.Warning(quotaEx, "PublishDialog: publish rejected — org storage quota exceeded");
                // The quota message is kept in _sendError, so it stays until the form is edited.
                // The upgrade window is owned by the active window, else the first visible one,
                // and is registered before it is shown.
                _sendError = L("Publish_QuotaTitle");
                FooterMessage = _sendError;
                FooterMessageIsOk = false;
                var upgrade = new UpgradeWindow(new UpgradeOverlayViewModel(UpgradeTopic.Quota));
                var owner = Application.Current?.Windows
                    .OfType<Window>().FirstOrDefault(win => win.IsActive)
                    ?? Application.Current?.Windows
                        .OfType<Window>().FirstOrDefault(win => win.IsVisible);
                if (owner != null)
                {
                    upgrade.Owner = owner;
                }
                BrowserWindowManager.Register(upgrade);
                upgrade.Show();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PublishDialog: publish failed");
                // The exception text goes into the localized failure message.
                _sendError = string.Format(L("Publish_MsgFailed"), ex.Message);
                FooterMessage = _sendError;
                FooterMessageIsOk = false;
            }
            finally
            {
                IsBusy = false;

                if (tempImage != null)
                {
                    try
                    {
                        File.Delete(tempImage);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Blank becomes DefaultFamilyFileName, "Basin" becomes "Basin.rfa", and "Basin.RFA" stays
        /// as it is because the comparison ignores case.
        /// </summary>
        private static string NormalizeFamilyFileName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return DefaultFamilyFileName;
            }

            string trimmed = name!.Trim();
            if (!trimmed.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed + ".rfa";
            }
            return trimmed;
        }

        private static string? SaveThumbToTemp(ImageSource? img, string baseName)
        {
            // Anything that is not a BitmapSource, including null, produces no file.
            if (img is not BitmapSource bmp)
            {
                return null;
            }

            string dir = Path.Combine(Path.GetTempPath(), "Lordador", "PublishThumb");
            Directory.CreateDirectory(dir);

            // Characters that are invalid in file names split the base name, and the parts are
            // joined with underscores. For example, "A/B" gives "A_B_" followed by a random name
            // and ".png".
            string safe = string.IsNullOrWhiteSpace(baseName)
                ? string.Empty
                : string.Join("_", baseName.Split(Path.GetInvalidFileNameChars()));
            string path = Path.Combine(dir, (safe.Length > 0 ? safe + "_" : string.Empty) + Path.GetRandomFileName() + ".png");

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(fs);
            }
            return path;
        }

        // --- Ändringsnotiser för observerbara egenskaper ------------------

        partial void OnStageChanged(PublishStage value)
        {
            // Every stage-dependent property is raised here. Recompute then runs because
            // CanPublish requires the Form stage.
            OnPropertyChanged(nameof(IsPickSource));
            OnPropertyChanged(nameof(IsForm));
            OnPropertyChanged(nameof(IsSending));
            OnPropertyChanged(nameof(IsDone));
            OnPropertyChanged(nameof(ShowFormFooter));
            OnPropertyChanged(nameof(HeaderTitle));
            OnPropertyChanged(nameof(CanReturnToForm));
            RaiseSendingButtons();
            Recompute();
        }

        partial void OnReasonReminderTextChanged(string value)
        {
            OnPropertyChanged(nameof(HasReasonReminder));
        }

        partial void OnReplaceImagesChanged(bool value)
        {
            // Toggling a replace choice changes both the visible zones and validation, so layout
            // and form are refreshed together.
            RaiseCommunityLayout();
            OnFormEdited();
        }

        partial void OnReplaceDocumentsChanged(bool value)
        {
            RaiseCommunityLayout();
            OnFormEdited();
        }

        partial void OnChangelogChanged(string value)
        {
            // The counter is raised here because it is computed from the changelog.
            OnPropertyChanged(nameof(ChangelogCounter));
            OnFormEdited();
        }

        partial void OnLicenceAcceptedChanged(bool value)
        {
            OnFormEdited();
        }

        partial void OnImagesHintChanged(string value)
        {
            OnPropertyChanged(nameof(HasImagesHint));
        }

        partial void OnDocumentsHintChanged(string value)
        {
            OnPropertyChanged(nameof(HasDocumentsHint));
        }

        partial void OnIsRunningChanged(bool value)
        {
            RaiseSendingButtons();
        }

        partial void OnSelectedRevitVersionChanged(string value)
        {
            // OnRevitYearEdited returns early while SetRevitYear is writing. OnFormEdited runs
            // either way.
            OnRevitYearEdited();
            OnFormEdited();
        }

        partial void OnEditableNameChanged(string? value)
        {
            OnFormEdited();
        }

        partial void OnFamilyPreviewChanged(ImageSource? value)
        {
            // CanUsePreviewAsImage and the thumbnail check depend on the preview, so Recompute
            // follows.
            OnPropertyChanged(nameof(HasFamilyPreview));
            OnPropertyChanged(nameof(CanUsePreviewAsImage));
            Recompute();
        }

        partial void OnScopeChanged(PublishTarget value)
        {
            // Switching scope changes which validation Recompute runs and which zones show.
            OnPropertyChanged(nameof(ImageRequired));
            OnPropertyChanged(nameof(SubtitleText));
            OnPropertyChanged(nameof(IsCommunity));
            OnPropertyChanged(nameof(IsOrganization));
            RaiseCommunityLayout();
            Recompute();
        }

        partial void OnHasImageChanged(bool value)
        {
            // The organization check reads HasImage, so validation is rerun.
            OnPropertyChanged(nameof(CanRemoveImage));
            Recompute();
        }

        partial void OnImageIsFamilyDefaultChanged(bool value)
        {
            OnPropertyChanged(nameof(CanRemoveImage));
        }

        partial void OnOwnershipConfirmedChanged(bool value)
        {
            OnFormEdited();
        }

        partial void OnWebsiteUrlChanged(string value)
        {
            OnFormEdited();
        }

        partial void OnSelectedCategoryChanged(string value)
        {
            OnFormEdited();
        }

        partial void OnDescriptionChanged(string value)
        {
            OnFormEdited();
        }

        partial void OnTagsChanged(string value)
        {
            OnFormEdited();
        }

        /// <summary>
        /// Busy state enters CanPublish and CanResumeNow, so both validation and the sending
        /// buttons are refreshed.
        /// </summary>
        partial void OnIsBusyChanged(bool value)
        {
            Recompute();
            RaiseSendingButtons();
        }

        // --- Förloppsrapportering -----------------------------------------

        private sealed class ProgressRelay : IProgress<UploadProgress>
        {
            /// <summary>
            /// Forwards uploader progress to the dialog, tagged with the generation of the run that
            /// created it. The last index is stored straight away, while the UI update is posted to
            /// the dialog's dispatcher.
            /// </summary>
            private readonly PublishDialogViewModel _vm;
            private readonly int _generation;

            public ProgressRelay(PublishDialogViewModel vm, int generation)
            {
                _vm = vm;
                _generation = generation;
            }

            public void Report(UploadProgress p)
            {
                if (p == null)
                {
                    return;
                }

                // Written before posting, so FailedRow can see the latest index even if the posted
                // update has not run yet.
                Volatile.Write(ref _vm._lastIndex, p.FileIndex);
                try
                {
                    _vm._dispatcher.BeginInvoke(new Action(() => _vm.ApplyProgress(p, _generation)));
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug(ex, "PublishDialog: progress dispatch failed");
                }
            }
        }

        /// <summary>
        /// Chooses the title and body of the done page: a finished submission, a text-only save, or
        /// a cancelled submission.
        /// </summary>
        private enum DoneKind
        {
            Submitted = 0,
            TextSaved = 1,
            Cancelled = 2
        }
    }
}
