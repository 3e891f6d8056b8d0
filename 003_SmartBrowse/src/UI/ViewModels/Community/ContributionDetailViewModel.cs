using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Controls;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Community;

/// <summary>The lifecycle screen of one contribution: carried metadata
/// with Save, the moderation note, the full ApprovedVersions history
/// and the lifecycle actions. The server moves the row or refuses.
/// Actions are async; success raises ActionCompleted (the host reloads).
/// All text is resolved at each render.</summary>
public sealed partial class ContributionDetailViewModel : ObservableObject
{
    private readonly ICommunityContributionsClient _client;
    private readonly Logic.Cloud.UploadManifestStore _uploadStore;

    private ContributionView? _view;
    /// <summary>
    /// Compared in RefreshResumeCheckAsync with the value captured when its Load started.
    /// </summary>
    private int _generation;   // discards a stale Load's resume-check result
    public string CurrentUserId { get; set; } = string.Empty;

    public ContributionDetailViewModel(ICommunityContributionsClient client, Logic.Cloud.UploadManifestStore uploadStore)
    {
        // Both dependencies are required; a null throws at construction rather than failing later
        // inside an action.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _uploadStore = uploadStore ?? throw new ArgumentNullException(nameof(uploadStore));
    }

    public event Action? ActionCompleted;

    /// <summary>Raised when a refused submission's rejection is opened and
    /// should be acknowledged, with the rejected submission's id.</summary>
    public event Action<string>? RefusalOpened;

    /// <summary>Raised when the user asks for a new version of the
    /// live model — the panel opens Contribute on it.</summary>
    public event Action<CommunityContribution>? NewVersionRequested;

    /// <summary>Raised when the user fixes and resends a refused
    /// submission — the panel opens Contribute onto that submission's
    /// contribution and names it.</summary>
    public event Action<CommunityContribution, CommunitySubmission>? CorrectedVersionRequested;

    /// <summary>Raised when the user resumes an interrupted upload — the
    /// panel opens Contribute on that submission's contribution and hands
    /// it to the flow to be resumed instead of started.</summary>
    public event Action<CommunityContribution>? ResumeUploadRequested;

    /// <summary>Raised with the selected family's id when the user wants to
    /// see the selected model in the Community.</summary>
    public event Action<string>? ViewInCommunityRequested;

    /// <summary>True while a model is selected in the list.</summary>
    public bool HasSelection => _view?.Model is not null;

    /// <summary>The selected family's id — the key the detail surface's
    /// lifecycle actions operate on; empty when nothing is selected.</summary>
    public string FamilyId => _view?.Model?.Id ?? string.Empty;

    /// <summary>The selected model's preview image URL; null when there
    /// is nothing to show.</summary>
    public string? ThumbnailUrl => _view?.Model?.ThumbnailUrl;

    /// <summary>The selected model's preview image; cleared on each load.</summary>
    [ObservableProperty] private ImageSource? _preview;

    /// <summary>True when the selected model has a preview image to show.</summary>
    public bool HasPreview => Preview is not null;

    /// <summary>Refreshes HasPreview when the preview image changes.</summary>
    partial void OnPreviewChanged(ImageSource? value) => OnPropertyChanged(nameof(HasPreview));

    /// <summary>The manufacturer categories, plus an unlisted current
    /// value put first so it still shows — rebuilt when the selected row
    /// changes, not per keystroke.</summary>
    public IReadOnlyList<string> Categories
    {
        get
        {
            // An empty category, or one already in the vocabulary, returns the shared vocabulary
            // list itself. Only an unlisted value causes a new list to be built with that value at
            // index 0.
            var current = _view?.Model?.Category;
            if (string.IsNullOrEmpty(current)
                || ManufacturerCategories.Vocabulary.Contains(current, StringComparer.Ordinal))
                return ManufacturerCategories.Vocabulary;
            var list = new List<string>(ManufacturerCategories.Vocabulary.Count + 1) { current };
            list.AddRange(ManufacturerCategories.Vocabulary);
            return list;
        }
    }

    /// <summary>Shows a model, or nothing (the placeholder) when null.
    /// Loading a selection RESETS the
    /// panel, so the previous family's contents — an unsaved edit, a
    /// busy flag, or an error — never show for the new one.
    /// Only a USER-initiated load acknowledges an open refusal: the
    /// host reloads after every lifecycle action, and acknowledging
    /// there would clear the very submission whose new state the reload
    /// is about to show.</summary>
    public void Load(ContributionView? view, bool userInitiated = true)
    {
        // Each Load takes a new generation number before anything else, so a resume check started
        // by an earlier Load sees a different number and leaves ResumeCheckResult alone. For
        // example, Load A takes 3 and Load B takes 4, so A's check is dropped.
        var generation = ++_generation;   // discards an earlier, still-running resume check
        _view = view;
        // The preview of the previous row is cleared, so it never appears under the new selection
        // while the new image loads.
        Preview = null;
        ErrorMessage = string.Empty;
        // The busy flag and the error are reset on every Load, so a panel left busy by an action
        // on another row is usable at once.
        IsBusy = false;
        ResumeUnavailableReason = string.Empty;
        ResumeCheckResult = ResumeCheck.Ok;

        // Baseline for HasChanges — the row's own values, so save
        // dims exactly while nothing moved.
        _originalName = view?.Model?.Name ?? string.Empty;
        _originalDescription = view?.Model?.Description ?? string.Empty;
        _originalCategory = view?.Model?.Category ?? string.Empty;
        _originalSourceUrl = view?.Model?.SourceUrl ?? string.Empty;
        _originalTags = view?.Model?.Tags?.ToList() ?? new List<string>();
        // Categories depends only on the selected row, so it is raised here once per Load and not
        // on each edit.
        OnPropertyChanged(nameof(Categories));

        // The fields are set with the edit hooks turned off. Otherwise each assignment would count
        // as a user edit, clear field errors and raise HasChanges against a baseline that is only
        // half written.
        SuppressEdits(() =>
        {
            Name = _originalName;
            NameError = string.Empty;
            Description = _originalDescription;
            Category = _originalCategory;
            CategoryError = string.Empty;
            SourceUrl = _originalSourceUrl;
            TagsText = string.Join(", ", _originalTags);
        });
        RaiseAll();

        // Opening a refusal is reported only for a user-initiated load, so reloads after an action
        // never acknowledge it. A failing handler is logged and swallowed so the rest of the load
        // is not lost.
        if (userInitiated && view?.RejectedSubmission is not null)
        {
            try { RefusalOpened?.Invoke(view.RejectedSubmission.Id); }
            catch (Exception ex) { Log.Warning(ex, "Community Manage: refusal-opened notification failed"); }
        }

        // Only an interrupted upload starts a resume check. In every other state
        // ResumeCheckResult stays at the Ok value set above.
        if (view?.Primary == ContributionState.UploadInterrupted)
            _ = RefreshResumeCheckAsync(generation);
    }

    /// <summary>Shows nothing — called when a reload empties the list.</summary>
    public void Clear() => Load(null, userInitiated: false);

    /// <summary>
    /// The flag is cleared in finally, so an exception thrown while filling the fields cannot leave
    /// edits suppressed for good.
    /// </summary>
    private void SuppressEdits(Action act)
    {
        _suppressEdit = true;
        try { act(); }
        finally { _suppressEdit = false; }
    }

    // --------------------------------------------------------------- editability

    private string _originalName = string.Empty;
    private string _originalDescription = string.Empty;
    private string _originalCategory = string.Empty;
    private string _originalSourceUrl = string.Empty;
    private List<string> _originalTags = new();
    private bool _suppressEdit;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _category = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _tagsText = string.Empty;
    [ObservableProperty] private string _sourceUrl = string.Empty;
    [ObservableProperty] private string _nameError = string.Empty;
    [ObservableProperty] private string _categoryError = string.Empty;
    [ObservableProperty] private ResumeCheck _resumeCheckResult = ResumeCheck.Ok;
    [ObservableProperty] private string _resumeUnavailableReason = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>Forgets any error left for the field and refreshes HasChanges. Edits made while
    /// loading a selection are not user edits, so they are skipped.</summary>
    partial void OnNameChanged(string value)
    {
        // Suppressed assignments leave field errors and HasChanges alone. Load clears the errors
        // itself and raises HasChanges through RaiseAll.
        if (_suppressEdit) return;
        NameError = string.Empty;
        OnPropertyChanged(nameof(HasChanges));
    }

    /// <summary>Forgets any error left for the field and refreshes HasChanges. Edits made while
    /// loading a selection are not user edits, so they are skipped.</summary>
    partial void OnCategoryChanged(string value)
    {
        if (_suppressEdit) return;
        CategoryError = string.Empty;
        OnPropertyChanged(nameof(HasChanges));
    }

    /// <summary>Refreshes HasChanges. Edits made while loading a selection are not user edits,
    /// so they are skipped.</summary>
    partial void OnDescriptionChanged(string value)
    {
        if (_suppressEdit) return;
        OnPropertyChanged(nameof(HasChanges));
    }

    /// <summary>Refreshes HasChanges. Edits made while loading a selection are not user edits,
    /// so they are skipped.</summary>
    partial void OnTagsTextChanged(string value)
    {
        if (_suppressEdit) return;
        OnPropertyChanged(nameof(HasChanges));
    }

    /// <summary>Refreshes HasChanges. Edits made while loading a selection are not user edits,
    /// so they are skipped.</summary>
    partial void OnSourceUrlChanged(string value)
    {
        if (_suppressEdit) return;
        OnPropertyChanged(nameof(HasChanges));
    }

    /// <summary>True while the name field carries an inline message.</summary>
    public bool HasNameError => NameError.Length > 0;
    /// <summary>True while the category field carries an inline message.</summary>
    public bool HasCategoryError => CategoryError.Length > 0;

    /// <summary>Refreshes HasNameError when NameError changes.</summary>
    partial void OnNameErrorChanged(string value) => OnPropertyChanged(nameof(HasNameError));
    /// <summary>Refreshes HasCategoryError when CategoryError changes.</summary>
    partial void OnCategoryErrorChanged(string value) => OnPropertyChanged(nameof(HasCategoryError));

    /// <summary>Refreshes HasErrorMessage when ErrorMessage changes.</summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasErrorMessage));

    /// <summary>Resolves the unavailable-resume text for the new result and refreshes the
    /// resume flags.</summary>
    partial void OnResumeCheckResultChanged(ResumeCheck value)
    {
        // An Ok result has no explanation, so the text is cleared. Any other result is resolved in
        // the current language at the moment it changes.
        ResumeUnavailableReason = value == ResumeCheck.Ok ? string.Empty : CloudText.L(ResumeReasonKey(value));
        OnPropertyChanged(nameof(CanResumeUpload));
        OnPropertyChanged(nameof(HasResumeUnavailableReason));
    }

    /// <summary>Whether the carried fields differ from what the
    /// selection arrived with — Save sends exactly the difference.</summary>
    public bool HasChanges => HasSelection && BuildPatch() is not null;

    [RelayCommand]
    private async Task Save()
    {
        if (!HasSelection) return;
        var patch = BuildPatch();
        if (patch is null) return;

        // The family id is captured before awaiting, because FamilyId follows the current
        // selection and may change while the save is in flight.
        var familyId = FamilyId;
        IsBusy = true;
        ErrorMessage = string.Empty;
        NameError = string.Empty;
        CategoryError = string.Empty;
        try
        {
            await _client.UpdateDetailsAsync(familyId, patch).ConfigureAwait(true);
            ActionCompleted?.Invoke();
        }
        catch (CommunityApiException ex)
        {
            // Field errors from a save that finishes after the selection changed would land on
            // another family's fields, so they are dropped.
            if (!IsFamilyStillDisplayed(familyId))
                return;

            switch (ex.Code)
            {
                case "name_required":
                    NameError = CloudText.L("Comm_Manage_Err_NameRequired");
                    break;
                case "bad_category":
                    CategoryError = CloudText.L("Comm_Manage_Err_BadCategory");
                    break;
                default:
                    ErrorMessage = TranslateError(ex.Code);
                    break;
            }
        }
        catch (Exception ex)
        {
            if (!IsFamilyStillDisplayed(familyId))
                return;

            Log.Error(ex, "Community Manage: save details failed for {Id}", familyId);
            ErrorMessage = CloudText.L("Cloud_Err_Generic");
        }
        finally
        {
            // This uses the same rule as the action runner: a save that finishes after the
            // selection changed must not clear the busy flag of the newly loaded family.
            if (IsFamilyStillDisplayed(familyId))   // stale selection no longer governs this busy state
                IsBusy = false;
        }
    }

    /// <summary>The difference between the carried fields and the row
    /// as loaded, as the contract's partial body — empty strings clear
    /// the nullable ones; null when nothing moved.</summary>
    private DetailsPatch? BuildPatch()
    {
        // With nothing selected there is no baseline to compare against, so no patch can be built.
        if (!HasSelection) return null;
        var patch = new DetailsPatch();
        var changed = false;

        // Fields are trimmed before comparing, so whitespace-only edits to the baseline produce no
        // patch. For example, " Door " against "Door" is not a change.
        var name = (Name ?? string.Empty).Trim();
        if (!string.Equals(name, _originalName, StringComparison.Ordinal)) { patch.Name = name; changed = true; }

        var description = (Description ?? string.Empty).Trim();
        if (!string.Equals(description, _originalDescription, StringComparison.Ordinal))
        {
            // An emptied description is sent as an explicit clear flag rather than an empty value.
            // The same rule applies to category and source URL. The name has no clear flag, so an
            // empty name is sent as is and the server may answer "name_required".
            if (description.Length == 0) patch.ClearDescription = true; else patch.Description = description;
            changed = true;
        }

        var category = (Category ?? string.Empty).Trim();
        if (!string.Equals(category, _originalCategory, StringComparison.Ordinal))
        {
            if (category.Length == 0) patch.ClearCategory = true; else patch.Category = category;
            changed = true;
        }

        var source = (SourceUrl ?? string.Empty).Trim();
        if (!string.Equals(source, _originalSourceUrl, StringComparison.Ordinal))
        {
            if (source.Length == 0) patch.ClearSourceUrl = true; else patch.SourceUrl = source;
            changed = true;
        }

        var tags = ParseTags(TagsText);
        // The order of tags counts and so does case. "a, b" against a baseline of "b, a" is a
        // change, and so is "A" against "a".
        if (!tags.SequenceEqual(_originalTags, StringComparer.Ordinal)) { patch.Tags = tags; changed = true; }

        return changed ? patch : null;
    }

    /// <summary>
    /// Empty entries are dropped and duplicates are removed regardless of case, keeping the first
    /// spelling. For example, "Door, door, , Frame" becomes ["Door", "Frame"].
    /// </summary>
    private static List<string> ParseTags(string text)
        => (text ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    // --------------------------------------------------------------- states

    public ContributionState Primary => _view?.Primary ?? ContributionState.Published;
    /// <summary>
    /// The primary state falls back to Published when nothing is selected, so every visibility flag
    /// also requires a selection. Without that, the published panel would show for an empty view.
    /// </summary>
    public bool ShowPublished => HasSelection && Primary == ContributionState.Published;
    public bool ShowInitialPending => HasSelection && Primary == ContributionState.InitialPending;
    public bool ShowUpdatePending => HasSelection && Primary == ContributionState.UpdatePending;
    public bool ShowInitialRejected => HasSelection && Primary == ContributionState.InitialRejected;
    public bool ShowUpdateRejected => HasSelection && Primary == ContributionState.UpdateRejected;
    public bool ShowWithdrawn => HasSelection && Primary == ContributionState.Withdrawn;
    public bool ShowUploadInterrupted => HasSelection && Primary == ContributionState.UploadInterrupted;

    /// <summary>
    /// An update rejection is shown with different actions depending on whether the underlying
    /// model is live or withdrawn. When the underlying state is neither, neither set of actions
    /// shows.
    /// </summary>
    public bool ShowUpdateRejectedLiveActions =>
        ShowUpdateRejected && _view?.UnderlyingState == ContributionState.Published;
    public bool ShowUpdateRejectedWithdrawnActions =>
        ShowUpdateRejected && _view?.UnderlyingState == ContributionState.Withdrawn;

    /// <summary>The edit hint for the selected model — the online wording
    /// when there is no selection or the model is online, the offline
    /// wording otherwise.</summary>
    public string LiveEditHint => !HasSelection || ContributionClassifier.IsOnline(_view!.Model)
        ? CloudText.L("Comm_Manage_LiveEditHint")
        : CloudText.L("Comm_Manage_LiveEditHintOffline");

    public string StateMessage
    {
        get
        {
            if (!HasSelection) return string.Empty;
            var model = _view!.Model!;
            switch (Primary)
            {
                case ContributionState.Published:
                    return CloudText.LF("Comm_Manage_Msg_Published", model.DownloadsCount, model.LikesCount);
                case ContributionState.InitialPending:
                    return CloudText.L("Comm_Manage_Msg_InitialPending");
                case ContributionState.UpdatePending:
                    return CloudText.LF("Comm_Manage_Msg_UpdatePending", LiveVersionNumber());
                case ContributionState.InitialRejected:
                    return RejectionReasonText();
                case ContributionState.UpdateRejected:
                    return RejectionReasonText();
                case ContributionState.Withdrawn:
                    return CloudText.L("Comm_Manage_Msg_Withdrawn");
                case ContributionState.UploadInterrupted:
                    return CloudText.L("Comm_Manage_Msg_UploadInterrupted");
                default:
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// When the rejected update sits on a withdrawn model, the note reads as withdrawn instead of
    /// naming a live version.
    /// </summary>
    public string UpdateRejectedLiveNote =>
        ShowUpdateRejected
            ? ShowUpdateRejectedWithdrawnActions
                ? CloudText.L("Comm_Manage_Msg_Withdrawn")
                : CloudText.LF("Comm_Manage_Msg_UpdateRejectedLiveNote", LiveVersionNumber())
            : string.Empty;

    private string RejectionReasonText()
    {
        var submission = _view?.RejectedSubmission;
        if (submission is null) return string.Empty;
        // The closed-vocabulary reason resolves into the preset phrase, the
        // optional free-text follows it.
        var reason = CloudText.L(RejectionReasons.KeyFor(submission.ReasonCode));
        // A whitespace-only moderator note counts as no note, so only the preset reason is shown.
        // HasModeratorNote uses the same test.
        return string.IsNullOrWhiteSpace(submission.ReasonNote)
            ? reason
            : reason + " — " + submission.ReasonNote;
    }

    /// <summary>True when the rejection carries a moderator note to show.</summary>
    public bool HasModeratorNote => !string.IsNullOrWhiteSpace(_view?.RejectedSubmission?.ReasonNote);

    /// <summary>Byline shown above the note — empty when there is no note.</summary>
    public string ModeratorByline => HasModeratorNote ? CloudText.L("Comm_Manage_ModeratorByline") : string.Empty;

    /// <summary>
    /// With no latest version the live version number defaults to 1.
    /// </summary>
    private int LiveVersionNumber() => _view?.Model?.LatestVersion?.Number ?? 1;

    // --------------------------------------------------------------- lifecycle actions

    [RelayCommand]
    private void NewVersion()
    {
        if (!HasSelection) return;
        try { NewVersionRequested?.Invoke(_view!.Model!); }
        catch (Exception ex) { Log.Error(ex, "Community Manage: new-version request failed"); }
    }

    [RelayCommand]
    private void SendCorrectedVersion()
    {
        if (!HasSelection) return;
        // A rejected submission is passed on unchecked, so this command is only meaningful from
        // the rejected states where the view carries one.
        try { CorrectedVersionRequested?.Invoke(_view!.Model!, _view.RejectedSubmission!); }
        catch (Exception ex) { Log.Error(ex, "Community Manage: corrected-version request failed"); }
    }

    [RelayCommand]
    private void ViewInCommunity()
    {
        if (!HasSelection) return;
        try { ViewInCommunityRequested?.Invoke(FamilyId); }
        catch (Exception ex) { Log.Error(ex, "Community Manage: view-in-Community request failed"); }
    }

    [RelayCommand]
    private async Task Withdraw()
    {
        // Withdraw, Delete and DeletePermanently all capture the id and name before confirming,
        // then guard the call with the same family check.
        if (!HasSelection) return;
        var familyId = FamilyId;
        var name = _view!.Model!.Name;
        try
        {
            var confirmed = MessageDialog.ConfirmDefaultNo(
                CloudText.LF("Comm_Manage_Confirm_WithdrawBody", name),
                CloudText.L("Comm_Manage_Confirm_WithdrawTitle"),
                affirmativeText: CloudText.L("Action_Remove"),
                negativeText: CloudText.L("Dialog_No"),
                severity: MessageSeverity.Warning);
            if (!confirmed) return;
            // The confirmation is modal, so the family is checked again after it closes. Nothing
            // is sent for a family that is no longer shown.
            if (!IsFamilyStillDisplayed(familyId))
                return;

            await RunActionAsync(
                () => _client.WithdrawAsync(familyId),
                () => IsFamilyStillDisplayed(familyId));
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: withdraw failed"); }
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (!HasSelection) return;
        var familyId = FamilyId;
        var name = _view!.Model!.Name;
        // A model with no latest version has never been online, so the confirmation uses different
        // body text. The server call is the same either way.
        var neverPublished = _view.Model.LatestVersion is null;
        try
        {
            var confirmed = MessageDialog.ConfirmDefaultNo(
                CloudText.LF(neverPublished ? "Comm_Manage_Confirm_DeleteBodyNeverOnline" : "Comm_Manage_Confirm_DeleteBody", name),
                CloudText.L("Comm_Manage_Confirm_DeleteTitle"),
                affirmativeText: CloudText.L("Action_Delete"),
                negativeText: CloudText.L("Dialog_No"),
                severity: MessageSeverity.Warning);
            if (!confirmed) return;
            if (!IsFamilyStillDisplayed(familyId))
                return;

            await RunActionAsync(
                () => _client.DeleteAsync(familyId),
                () => IsFamilyStillDisplayed(familyId));
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: delete failed"); }
    }

    /// <summary>Deletes the selected family after its own "delete permanently"
    /// confirmation.</summary>
    [RelayCommand]
    private async Task DeletePermanently()
    {
        if (!HasSelection) return;
        var familyId = FamilyId;
        var name = _view!.Model!.Name;
        try
        {
            var confirmed = MessageDialog.ConfirmDefaultNo(
                CloudText.LF("Comm_Manage_Confirm_DeletePermanentlyBody", name),
                CloudText.L("Comm_Manage_Confirm_DeletePermanentlyTitle"),
                affirmativeText: CloudText.L("Comm_Manage_Action_DeletePermanently"),
                negativeText: CloudText.L("Dialog_No"),
                severity: MessageSeverity.Warning);
            if (!confirmed) return;
            if (!IsFamilyStillDisplayed(familyId))
                return;

            await RunActionAsync(
                () => _client.DeleteAsync(familyId),
                () => IsFamilyStillDisplayed(familyId));
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: permanent delete failed"); }
    }

    [RelayCommand]
    private async Task Republish()
    {
        if (!HasSelection) return;
        var familyId = FamilyId;
        try
        {
            // Republish asks for no confirmation and goes straight to the server, which accepts or
            // refuses it.
            await RunActionAsync(
                () => _client.RepublishAsync(familyId),
                () => IsFamilyStillDisplayed(familyId));
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: republish failed"); }
    }

    [RelayCommand]
    private async Task CancelSubmission()
    {
        // Cancelling needs an active submission; without one the command does nothing. Whether the
        // confirmation text warns of deleting the family or of reverting it comes from
        // CancelSubmissionWording.
        if (!HasSelection || _view!.Model!.ActiveSubmission is null) return;
        var model = _view.Model;
        var name = model.Name;
        // The submission id is captured before the dialog opens, and the command targets that
        // submission rather than whatever row is shown afterward.
        var submissionId = model.ActiveSubmission!.Id;
        // The outcome is resolved before the dialog opens, from the model as it stood when the
        // command started.
        var outcome = CancelSubmissionWording.Resolve(model);
        try
        {
            var confirmed = MessageDialog.ConfirmDefaultNo(
                outcome == CancelSubmissionOutcome.DeletesFamily
                    ? CloudText.LF("Comm_Manage_Confirm_CancelSubmissionBodyDelete", name)
                    : CloudText.LF("Comm_Manage_Confirm_CancelSubmissionBodyRevert", name),
                CloudText.L("Comm_Manage_Confirm_CancelSubmissionTitle"),
                affirmativeText: CloudText.L("Comm_Manage_Action_CancelSubmission"),
                negativeText: CloudText.L("Dialog_No"),
                severity: MessageSeverity.Warning);
            if (!confirmed) return;
            if (!IsSubmissionStillDisplayed(submissionId))
                return;

            await RunActionAsync(
                () => _client.CancelSubmissionAsync(submissionId),
                () => IsSubmissionStillDisplayed(submissionId));
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: cancel submission failed"); }
    }

    [RelayCommand]
    private async Task CancelUpdate()
    {
        if (!HasSelection || _view!.Model!.ActiveSubmission is null) return;
        var submissionId = _view.Model.ActiveSubmission!.Id;
        try
        {
            // The shared confirmation keeps the update wording only when the live version survives.
            if (!CancelSubmissionConfirmation.Ask(_view.Model, _view.Model.Name)) return;
            if (!IsSubmissionStillDisplayed(submissionId))
                return;

            await RunActionAsync(
                () => _client.CancelSubmissionAsync(submissionId),
                () => IsSubmissionStillDisplayed(submissionId));
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: cancel update failed"); }
    }

    /// <summary>True while the detail still shows the loaded family — a
    /// confirmation is modal, so the user may pick another model while it is
    /// up, and the guard keeps any reload targeted at the recorded family.</summary>
    private bool IsFamilyStillDisplayed(string familyId) =>
        string.Equals(FamilyId, familyId, StringComparison.Ordinal);

    /// <summary>True while the detail still shows this submission. Null or empty never matches
    /// — an unsigned submission must not pass merely because the detail also has no selection.</summary>
    private bool IsSubmissionStillDisplayed(string? submissionId) =>
        !string.IsNullOrEmpty(submissionId)
        && string.Equals(_view?.Model?.ActiveSubmission?.Id, submissionId, StringComparison.Ordinal);

    /// <summary>Discards an interrupted upload: confirms, deletes the server-side submission through the
    /// existing cancel action, and removes the local manifest only on success.
    /// A failed delete keeps the manifest.</summary>
    [RelayCommand]
    private async Task CancelInterruptedUpload()
    {
        if (!HasSelection || _view!.Model!.ActiveSubmission is null) return;
        var model = _view.Model;
        var name = model.Name;
        var submissionId = model.ActiveSubmission!.Id;
        try
        {
            // This confirmation is shared with other cancel paths; a refusal leaves both the
            // server and the local manifest untouched.
            if (!CancelSubmissionConfirmation.Ask(model, name)) return;
            // The confirmation is modal, so the displayed submission is checked again after it
            // closes and before anything is sent.
            if (!IsSubmissionStillDisplayed(submissionId))   // modal — the user may pick another model meanwhile
                return;
            // The local manifest is deleted only when the server accepted the cancel. A refused or
            // failed cancel leaves the manifest so the upload can still be resumed or cancelled
            // later.
            if (await RunActionAsync(
                () => _client.CancelSubmissionAsync(submissionId),
                () => IsSubmissionStillDisplayed(submissionId)))
                _uploadStore.Delete(submissionId);   // success only
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: cancel interrupted upload failed"); }
    }

    // Resume button / unavailable line, driven by ResumeCheckResult (below).
    /// <summary>Whether an interrupted upload can actually be resumed from
    /// disk right now, as last checked for the selected model — the Resume
    /// button's enabled state defers to this, never to the state name alone.</summary>
    public bool CanResumeUpload => ShowUploadInterrupted && ResumeCheckResult == ResumeCheck.Ok;

    /// <summary>True when a resume was checked for the selected interrupted
    /// upload and came back not-ok — the unavailable explanation shows in
    /// place of the Resume button, never both.</summary>
    public bool HasResumeUnavailableReason => ShowUploadInterrupted && ResumeCheckResult != ResumeCheck.Ok;

    /// <summary>The not-ok reason as a display key, resolved when the
    /// result changes.</summary>
    private static string ResumeReasonKey(ResumeCheck check) => check switch
    {
        ResumeCheck.NoManifest => "Comm_Manage_ResumeUnavailable_NoManifest",
        ResumeCheck.OtherAccount => "Comm_Manage_ResumeUnavailable_OtherAccount",
        ResumeCheck.FileMissing => "Comm_Manage_ResumeUnavailable_FileMissing",
        ResumeCheck.FileChanged => "Comm_Manage_ResumeUnavailable_FileChanged",
        _ => "Cloud_Err_Generic",
    };

    /// <summary>Checks whether the selected model's upload can be resumed from its local
    /// manifest for the current user and stores the
    /// result in ResumeCheckResult. generation discards a check whose Load was superseded.</summary>
    private Task RefreshResumeCheckAsync(int generation)
    {
        // Any failure falls back to NoManifest.
        try
        {
            // With no active submission id there is no manifest to load. CanResume is then asked
            // about a null manifest and does not touch the store.
            var id = _view?.Model?.ActiveSubmission?.Id;
            var manifest = string.IsNullOrEmpty(id) ? null : _uploadStore.TryLoad(id);

            // The manifest is checked against the current user's id, so another account's manifest
            // yields a not-ok result rather than a resume.
            var result = CommunityUploader.CanResume(manifest, CurrentUserId);

            // The result is stored only when no newer Load has happened since the check began. A
            // superseded check must not overwrite the current selection's resume state.
            if (generation == _generation)
                ResumeCheckResult = result;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Community Manage: resume check failed");
            if (generation == _generation)
                ResumeCheckResult = ResumeCheck.NoManifest;
        }
        // The work above runs synchronously, so by the time this returns the result is already
        // stored. The Task is completed before the caller could await it.
        return Task.CompletedTask;
    }

    /// <summary>Requests a resume of the selected interrupted upload — the panel opens Contribute
    /// on it through ResumeUploadRequested. Honors CanResumeUpload.</summary>
    [RelayCommand]
    private void ResumeUpload()
    {
        // CanResumeUpload already requires a selection. Both are checked so a command invoked
        // while nothing is selected cannot reach the null-forgiving access below.
        if (!HasSelection || !CanResumeUpload) return;
        try { ResumeUploadRequested?.Invoke(_view!.Model!); }
        catch (Exception ex) { Log.Error(ex, "Community Manage: resume-upload request failed"); }
    }

    // --------------------------------------------------------------- history

    public IReadOnlyList<HistoryRow> History => !HasSelection
        ? Array.Empty<HistoryRow>()
        : (_view!.Model!.Submissions ?? Array.Empty<CommunitySubmission>())
            .Where(s => s is not null)
            .Select(HistoryRow.From).ToList();

    /// <summary>Every published version with its rating, newest first.</summary>
    public IReadOnlyList<ApprovedVersionRow> ApprovedVersions => !HasSelection
        ? Array.Empty<ApprovedVersionRow>()
        : ApprovedVersionHistory.Build(_view!.Model).Select(ApprovedVersionRow.From).ToList();

    /// <summary>True when there is at least one published version — the list shows its own empty line
    /// when false.</summary>
    public bool HasApprovedVersions => ApprovedVersions.Count > 0;

    /// <summary>True while an inline error message shows.</summary>
    public bool HasErrorMessage => ErrorMessage.Length > 0;

    // --------------------------------------------------------------- action runner

    private async Task<bool> RunActionAsync(Func<Task> call, Func<bool> isCurrent)
    {
        // A missing delegate returns false without touching IsBusy or ErrorMessage.
        if (call is null || isCurrent is null) return false;   // programmer error, not a precondition
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await call().ConfigureAwait(true);
            // The host is notified only after the server accepted the call. A refusal or failure
            // returns false without a reload.
            ActionCompleted?.Invoke();   // the host reloads the whole view
            return true;
        }
        catch (CommunityApiException ex)
        {
            // Errors are shown only for the target that is still displayed. A late failure must
            // not write a message onto a different family's panel.
            if (isCurrent())
                ErrorMessage = TranslateError(ex.Code);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community Manage: action failed");
            if (isCurrent())
                ErrorMessage = CloudText.L("Cloud_Err_Generic");
            return false;
        }
        finally
        {
            // IsBusy is released only if the action's target is still shown. If the user moved to
            // another row, that row's IsBusy was already reset by Load and belongs to it.
            if (isCurrent())   // a selection switched mid-action keeps the new selection's own IsBusy
                IsBusy = false;
        }
    }

    /// <summary>Resolves a server error code against the local vocabulary.
    /// This handler's own codes are resolved here; "suspended" goes through
    /// CommunityPublishFlow.ErrorKey and every other code through the shared resolver.</summary>
    private static string TranslateError(string code)
    {
        // A null code is matched as empty and so falls through to the shared resolver, which
        // receives the original value.
        return (code ?? string.Empty) switch
        {
            "not_withdrawn" => CloudText.L("Comm_Manage_Err_NotWithdrawn"),
            "submission_active" => CloudText.L("Comm_Manage_Err_SubmissionActive"),
            "nothing_to_update" => CloudText.L("Comm_Manage_Err_NothingToUpdate"),
            "submission_not_uploading" => CloudText.L("Comm_Manage_Err_SubmissionNotUploading"),
            "suspended" => CloudText.L(CommunityPublishFlow.ErrorKey("suspended")),
            _ => CloudText.ErrorMessage(code),
        };
    }

    // --------------------------------------------------------------- localization

    /// <summary>Refreshes the properties that carry resolved text, on a
    /// cultural change; a not-ok resume result has
    /// its unavailable text resolved again.</summary>
    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(StateMessage));
        OnPropertyChanged(nameof(UpdateRejectedLiveNote));
        OnPropertyChanged(nameof(ModeratorByline));
        OnPropertyChanged(nameof(ResumeUnavailableReason));
        OnPropertyChanged(nameof(LiveEditHint));
        OnPropertyChanged(nameof(History));
        OnPropertyChanged(nameof(ApprovedVersions));
        // The unavailable text is stored resolved, so raising its name alone would keep the old
        // language. Running the change hook again resolves it anew.
        if (ResumeCheckResult != ResumeCheck.Ok)
            OnResumeCheckResultChanged(ResumeCheckResult);
    }

    /// <summary>
    /// All derived properties are raised once after a Load, because they read _view directly and
    /// have no change hooks of their own.
    /// </summary>
    private void RaiseAll()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(FamilyId));
        OnPropertyChanged(nameof(ThumbnailUrl));
        OnPropertyChanged(nameof(Primary));
        OnPropertyChanged(nameof(ShowPublished));
        OnPropertyChanged(nameof(ShowInitialPending));
        OnPropertyChanged(nameof(ShowUpdatePending));
        OnPropertyChanged(nameof(ShowInitialRejected));
        OnPropertyChanged(nameof(ShowUpdateRejected));
        OnPropertyChanged(nameof(ShowWithdrawn));
        OnPropertyChanged(nameof(ShowUploadInterrupted));
        OnPropertyChanged(nameof(ShowUpdateRejectedLiveActions));
        OnPropertyChanged(nameof(ShowUpdateRejectedWithdrawnActions));
        OnPropertyChanged(nameof(LiveEditHint));
        OnPropertyChanged(nameof(StateMessage));
        OnPropertyChanged(nameof(UpdateRejectedLiveNote));
        OnPropertyChanged(nameof(HasModeratorNote));
        OnPropertyChanged(nameof(ModeratorByline));
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(History));
        OnPropertyChanged(nameof(ApprovedVersions));
        OnPropertyChanged(nameof(HasApprovedVersions));
        OnPropertyChanged(nameof(CanResumeUpload));
        OnPropertyChanged(nameof(HasResumeUnavailableReason));
    }
}
