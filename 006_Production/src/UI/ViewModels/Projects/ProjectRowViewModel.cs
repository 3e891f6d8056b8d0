using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Models;
using Production.Services.Data;
using System.Windows;
using System.Windows.Media;
using Lordador.UI.Helpers;

namespace Production.UI.ViewModels.Projects;

/// <summary>
/// One flat project row in the sidebar projects list (reference + colour thumb, meta line,
/// expand caret, team avatars).
/// </summary>
/// <remarks>
/// Pre-resolved display text; <see cref="Model"/> carries the underlying <see cref="SqmProject"/>.
/// </remarks>
public sealed partial class ProjectRowViewModel : ObservableObject
{
    /// <summary>The underlying model.</summary>
    public SqmProject Model { get; }

    /// <summary>True for a split/unit child row; drives the 26 indent and the smaller thumb.</summary>
    public bool IsChild { get; }

    /// <summary>True when this parent row has split children (drives the expand caret).</summary>
    public bool HasChildren { get; }

    /// <summary>The row's left indent margin.</summary>
    public Thickness IndentMargin => new(IsChild ? 26 : 0, 0, 0, 0);

    /// <summary>The thumb's square size (child thumbs are smaller).</summary>
    public double ThumbSize => IsChild ? 20 : 22;

    /// <summary>The thumb glyph's text size.</summary>
    public double ThumbGlyphSize => IsChild ? 11 : 12;

    /// <summary>The row height (child rows are compact).</summary>
    public double RowHeight => IsChild ? 30 : 36;

    /// <summary>Secondary line prefixed with spacing; empty when <see cref="MetaLine"/> is unset.</summary>
    public string MetaSuffix => string.IsNullOrEmpty(MetaLine) ? string.Empty : "   " + MetaLine;

    /// <summary>True when the project has a status value.</summary>
    public bool HasStatus { get; }

    /// <summary>The status value's label, or empty when none.</summary>
    public string StatusLabel { get; }

    /// <summary>The status value's colour brush, or null to fall back to Text3Brush.</summary>
    public Brush? StatusBrush { get; }

    /// <summary>True when <see cref="StatusBrush"/> is non-null.</summary>
    public bool HasStatusBrush => StatusBrush is not null;

    /// <summary>Text3Brush resource name for the fallback fill.</summary>
    public string StatusFallbackBrushKey => "Text3Brush";


    /// <summary>Project display name.</summary>
    public string Name => Model.Name;

    /// <summary>Reference code badge (empty when unset).</summary>
    public string CodeBadge => Model.RefCode ?? string.Empty;

    /// <summary>True when a reference code exists for the badge.</summary>
    public bool HasCodeBadge => !string.IsNullOrEmpty(Model.RefCode);

    /// <summary>The thumb's colour-pair resource key (reference-or-name keyed).</summary>
    public string ColourBrushKey { get; }

    /// <summary>Pre-resolved secondary-line metadata, or null.</summary>
    public string? MetaLine { get; }

    /// <summary>BCF session count.</summary>
    public int BcfCount { get; }

    /// <summary>Open topics.</summary>
    public int OpenTopics { get; }

    /// <summary>Total topics (progress denominator).</summary>
    public int TotalTopics { get; }

    /// <summary>True if the project has at least one BCF session.</summary>
    public bool HasBcf => BcfCount > 0;

    /// <summary>Whether the project has topic counts to parse into a progress bar.</summary>
    public bool HasTopicCounts { get; }

    /// <summary>Pre-resolved BCF count line.</summary>
    public string BcfCountLabel { get; }

    /// <summary>Pre-resolved topics line for the progress bar.</summary>
    public string TopicsLabel { get; }

    /// <summary>Resolved topics as 0..1 for the progress bar fill.</summary>
    public double ResolvedFraction => HasTopicCounts && TotalTopics != 0
        ? (double)(TotalTopics - OpenTopics) / TotalTopics
        : 0;

    /// <summary>Open topics as 0..1 for the remainder fill.</summary>
    public double OpenFraction => HasTopicCounts && TotalTopics != 0
        ? (double)OpenTopics / TotalTopics
        : 0;

    /// <summary>Seat avatars, pre-resolved by the caller.</summary>
    public IReadOnlyList<AvatarViewModel> TeamAvatars { get; }

    /// <summary>Pre-resolved last-activity label; null when unset.</summary>
    public string? LastActivityLabel { get; }

    /// <summary>True if the project was active recently (HOT tag eligibility).</summary>
    public bool IsHot { get; }

    /// <summary>
    /// IsExpanded, IsVisible and IsSelected are the only mutable state; the toolkit generates their
    /// notifying properties from these fields.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>Filter-matched visibility.</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    /// <summary>
    /// Selection is tracked per row, so the owner has to clear any other selected row.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <param name="model">The project.</param>
    /// <param name="isChild">True for a split/unit child of an expanded bundle parent.</param>
    /// <param name="hasChildren">True when the project has split children.</param>
    /// <param name="bcfCount">BCF session count.</param>
    /// <param name="openTopics">Open topics.</param>
    /// <param name="totalTopics">Total topics.</param>
    /// <param name="hasTopicCounts">Whether the topic counts are available.</param>
    /// <param name="teamAvatars">Seat avatars, pre-resolved by the caller.</param>
    /// <param name="lastActivityLabel">Pre-resolved last-activity label, or null when unset.</param>
    /// <param name="isHot">True if recently active.</param>
    /// <param name="metaLine">Pre-resolved secondary line, or null.</param>
    /// <param name="bcfCountLabel">Pre-resolved BCF count line, or null.</param>
    /// <param name="topicsLabel">Pre-resolved topics label, or null.</param>
    /// <param name="status">The project's status value, or null.</param>
    public ProjectRowViewModel(
        SqmProject model,
        bool isChild,
        bool hasChildren,
        int bcfCount,
        int openTopics,
        int totalTopics,
        bool hasTopicCounts,
        IReadOnlyList<AvatarViewModel> teamAvatars,
        string? lastActivityLabel,
        bool isHot,
        string? metaLine,
        string? bcfCountLabel,
        string? topicsLabel,
        SqmStatusDef? status = null)
    {
        Model = model;
        IsChild = isChild;
        HasChildren = hasChildren;
        BcfCount = bcfCount;
        OpenTopics = openTopics;
        TotalTopics = totalTopics;
        // HasTopicCounts is taken as passed and not derived from the counts, so with false both
        // fractions read 0 even when totalTopics is non-zero. With 10 total and 3 open,
        // ResolvedFraction is 0.7 and OpenFraction is 0.3.
        HasTopicCounts = hasTopicCounts;
        // A null team list is replaced by an empty array so the avatar strip binds to an empty
        // collection.
        TeamAvatars = teamAvatars ?? System.Array.Empty<AvatarViewModel>();
        LastActivityLabel = lastActivityLabel;
        IsHot = isHot;
        MetaLine = metaLine;
        BcfCountLabel = bcfCountLabel;
        TopicsLabel = topicsLabel;

        // Without a status, HasStatus stays false, StatusLabel keeps its default and StatusBrush
        // stays null.
        if (status is not null)
        {
            HasStatus = true;
            StatusLabel = status.Label ?? string.Empty;
            // A status colour that does not parse still shows the label, with StatusBrush null so
            // the view falls back to Text3Brush.
            if (EspaceFilter.TryParseColor(status.Color, out var r, out var g, out var b))
            {
                var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
                // Frozen for the same reason as in EspaceRowViewModel: an immutable brush is
                // cheaper for WPF to render and can be shared.
                brush.Freeze();
                StatusBrush = brush;
            }
        }

        // The reference code wins over the name when present, so a project keeps its thumb colour
        // across renames as long as its code stays the same.
        ColourBrushKey = CategoryPalette.BrushKeyFor(model.RefCode ?? model.Name);
    }
}
