using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Models;

namespace Production.UI.ViewModels.Projects;

/// <summary>
/// One BCF session card in the project sidebar.
/// </summary>
/// <remarks>
/// Pre-resolved display text (status / topic counts / participant avatars) seeded by the caller.
/// </remarks>
public sealed class BcfSessionCardViewModel : ObservableObject
{
    /// <summary>The underlying model.</summary>
    public BcfSession Model { get; }

    /// <summary>The session name.</summary>
    public string Name => Model.Name;

    /// <summary>Whether the session is Active.</summary>
    public bool IsActive => Model.Status == BcfSessionStatus.Active;

    /// <summary>The pre-resolved status caption.</summary>
    public string StatusLabel { get; }

    /// <summary>Pre-resolved topic-counts line.</summary>
    public string TopicsLabel { get; }

    /// <summary>Pre-resolved progress line above the bar.</summary>
    public string OpenLabel { get; }

    /// <summary>Pre-resolved footer line.</summary>
    public string UpdatedLabel { get; }

    /// <summary>Participant avatars, pre-resolved by the caller.</summary>
    public IReadOnlyList<AvatarViewModel> ParticipantAvatars { get; }

    /// <summary>Whether the session has topic counts to parse into a progress bar.</summary>
    public bool HasTopicCounts => Model.TopicsTotal.HasValue && Model.TopicsOpen.HasValue;

    /// <summary>Resolved topics as 0..1 for the progress bar fill.</summary>
    public double ResolvedFraction => HasTopicCounts && Model.TopicsTotal != 0
        ? (double)(Model.TopicsTotal!.Value - Model.TopicsOpen!.Value) / Model.TopicsTotal.Value
        : 0;

    /// <summary>Open topics as 0..1 for the remainder fill.</summary>
    public double OpenFraction => HasTopicCounts && Model.TopicsTotal != 0
        ? (double)Model.TopicsOpen!.Value / Model.TopicsTotal!.Value
        : 0;

    /// <summary>
    /// Labels are taken as given and never recomputed, so the caller must build a new card when the
    /// culture or the session's counts change.
    /// </summary>
    public BcfSessionCardViewModel(
        BcfSession model,
        string statusLabel,
        string topicsLabel,
        string openLabel,
        string updatedLabel,
        IReadOnlyList<AvatarViewModel> participantAvatars)
    {
        Model = model;
        StatusLabel = statusLabel;
        TopicsLabel = topicsLabel;
        OpenLabel = openLabel;
        UpdatedLabel = updatedLabel;
        // A null avatar list becomes an empty array so bindings and item controls never see null.
        ParticipantAvatars = participantAvatars ?? System.Array.Empty<AvatarViewModel>();
    }
}
