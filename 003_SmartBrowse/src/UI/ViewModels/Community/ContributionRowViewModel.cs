namespace SmartBrowse.UI.ViewModels.Community;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One row in the Manage My Contributions list.
/// Carries the flattened <see cref="ContributionView"/> plus the asynchronously attached
/// preview on top; the derived display strings come
/// from the model and are rebuilt in <see cref="Apply"/> whenever the view is swapped (a
/// new <see cref="ContributionView"/> snapshot replaces an older row in place).
/// </summary>
public sealed partial class ContributionRowViewModel : ObservableObject
{
    /// <summary>
    /// Invoked by the Select command with this row; the owner decides what selection means.
    /// </summary>
    private readonly Action<ContributionRowViewModel> _select;

    [ObservableProperty] private ImageSource? _preview;
    [ObservableProperty] private bool _isSelected;

    public ContributionRowViewModel(ContributionView view, Action<ContributionRowViewModel> select)
    {
        _select = select;
        // Apply sets View and raises every derived property, so the constructor and later swaps
        // share one path.
        Apply(view);
    }

    /// <summary>The flattened review/decision view of this contribution; soft-flag dot reads <c>View.IsToDo</c>.</summary>
    public ContributionView View { get; private set; } = null!;

    /// <summary>
    /// Every public getter reads through this, so a null view or model yields empty strings, zero
    /// counts and no thumbnail.
    /// </summary>
    private CommunityContribution? Model => View?.Model;

    /// <summary>The contribution id, or empty when there is no model.</summary>
    public string Id => Model?.Id ?? string.Empty;

    /// <summary>The contribution's display name, or empty when there is no model.</summary>
    public string Name => Model?.Name ?? string.Empty;

    private string CategoryLabel => ManufacturerCategories.LocalizedLabel(Model?.Category);

    /// <summary>The content's current (or pending) Revit band; falls back through the live
    /// version, then the active submission.</summary>
    private string RevitVersion
    {
        get
        {
            // The latest published version wins; its Revit band is used only when non-empty,
            // otherwise the active submission is consulted.
            if (!string.IsNullOrEmpty(Model?.LatestVersion?.RevitVersion))
            {
                return Model.LatestVersion.RevitVersion;
            }

            // With no active submission id there is nothing to look up, so the band is empty.
            var activeId = Model?.ActiveSubmission?.Id;
            if (string.IsNullOrEmpty(activeId))
            {
                return string.Empty;
            }

            // Prefers the matching entry in the submissions list (ordinal id match), then the
            // active submission's own band, then empty.
            return Model!.Submissions?
                .FirstOrDefault(s => s != null && string.Equals(s.Id, activeId, StringComparison.Ordinal))
                ?.RevitVersion ?? (Model.ActiveSubmission.RevitVersion ?? string.Empty);
        }
    }

    /// <summary>The content's published version label ("v2") — empty when the row has no
    /// published version yet (a fresh initial submission awaiting its first approval).</summary>
    private string VersionLabel
    {
        get
        {
            // A published version always supplies the label, even while an update is pending.
            if (Model?.LatestVersion != null)
            {
                return "v" + Model.LatestVersion.Number.ToString(CultureInfo.InvariantCulture);
            }

            // An unapproved initial submission shows as v1 ahead of its first approval; a pending
            // update with no published version shows nothing.
            if (Model?.ActiveSubmission != null && Model.ActiveSubmission.Kind == "initial")
            {
                return "v1";
            }

            return string.Empty;
        }
    }

    /// <summary>The "Category · Revit {Band} · {Version}" line under the name — each segment
    /// dropped when unavailable, the whole line empty when there is nothing to show. Fixed order.</summary>
    public string MetaText
    {
        get
        {
            // Up to three segments: category, Revit band, version.
            var parts = new List<string>(3);
            if (!string.IsNullOrEmpty(CategoryLabel))
            {
                parts.Add(CategoryLabel);
            }

            if (!string.IsNullOrEmpty(RevitVersion))
            {
                parts.Add(CloudText.LF("Comm_Manage_RowRevit", RevitVersion));
            }

            if (!string.IsNullOrEmpty(VersionLabel))
            {
                parts.Add(VersionLabel);
            }

            // Joining only the present segments keeps separators between non-empty parts, e.g.
            // "Doors · v2" when the band is unknown.
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Soft to-do dot (collapsed-when-false), read from the view.</summary>
    public bool IsToDo => View?.IsToDo ?? false;

    /// <summary>The row's display state — drives the status-badge colour and label.</summary>
    public ContributionState Primary => View?.Primary ?? ContributionState.Published;

    /// <summary>The localized status label.</summary>
    public string StatusLabel => CloudText.L(StatusKey(Primary));

    /// <summary>The compact downloads count ("1.4K").</summary>
    public string DownloadsText => CompactNumber.Format(Model?.DownloadsCount ?? 0);

    /// <summary>The compact likes count — same formatter as downloads.</summary>
    public string LikesText => CompactNumber.Format(Model?.LikesCount ?? 0);

    /// <summary>The relative last-updated stamp ("2d ago").</summary>
    public string UpdatedText => Model != null ? CloudText.Ago(Model.UpdatedAt) : string.Empty;

    /// <summary>The row's own thumbnail URL for the async preview attach.</summary>
    public string? ThumbnailUrl => Model?.ThumbnailUrl;

    /// <summary>True while the family's real bitmap is attached (vs. the skeleton) — the panel
    /// uses it to show a styled placeholder tile until the async thumbnail lands.</summary>
    public bool HasPreview => Preview != null;

    /// <summary>
    /// HasPreview is computed from Preview, so it has to be raised by hand whenever the bitmap
    /// attaches or clears.
    /// </summary>
    partial void OnPreviewChanged(ImageSource? value) => OnPropertyChanged(nameof(HasPreview));

    /// <summary>
    /// Generates SelectCommand for the row binding; a null callback makes it a no-op.
    /// </summary>
    [RelayCommand]
    private void Select() => _select?.Invoke(this);

    /// <summary>Swaps in a fresh view snapshot (a reintegrated row) and raises every derived
    /// property so the post-reintegration cards show the edit's new metadata.</summary>
    public void Apply(ContributionView view)
    {
        // Preview and IsSelected are left untouched, so a swapped snapshot keeps its attached
        // thumbnail and selection.
        View = view;
        OnPropertyChanged(nameof(View));
        // Every getter derived from the model must be listed here; a property added without a
        // raise keeps showing the old snapshot's value.
        OnPropertyChanged(nameof(Id));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(MetaText));
        OnPropertyChanged(nameof(IsToDo));
        OnPropertyChanged(nameof(Primary));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(DownloadsText));
        OnPropertyChanged(nameof(LikesText));
        OnPropertyChanged(nameof(UpdatedText));
        OnPropertyChanged(nameof(ThumbnailUrl));
    }

    /// <summary>Re-raises the locale-dependent labels when the UI language changes (they are
    /// snapshotted strings; the data itself is language-agnostic).</summary>
    public void RaiseLocalized()
    {
        // Only the properties built from localized text or formatted via CloudText; Id, Name and
        // counts do not depend on the language.
        OnPropertyChanged(nameof(MetaText));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(UpdatedText));
    }

    /// <summary>
    /// Any state not listed, including Published itself, falls back to the published label.
    /// </summary>
    private static string StatusKey(ContributionState s) => s switch
    {
        ContributionState.UploadInterrupted => "Comm_Manage_State_UploadInterrupted",
        ContributionState.InitialPending => "Comm_Manage_State_InitialPending",
        ContributionState.UpdatePending => "Comm_Manage_State_UpdatePending",
        ContributionState.InitialRejected => "Comm_Manage_State_InitialRejected",
        ContributionState.UpdateRejected => "Comm_Manage_State_UpdateRejected",
        ContributionState.Withdrawn => "Comm_Manage_State_Withdrawn",
        _ => "Comm_Manage_State_Published",
    };
}
