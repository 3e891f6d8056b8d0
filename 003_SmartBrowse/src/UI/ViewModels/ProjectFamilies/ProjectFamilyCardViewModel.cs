using SmartBrowse.Models;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.ViewModels.ProjectFamilies;

/// <summary>
/// View-model for one family card in the Project Families grid — the model's fields plus grid
/// selection / filter-visibility state.
/// </summary>
public partial class ProjectFamilyCardViewModel : ObservableObject
{
    public ProjectFamilyCardViewModel(ProjectFamilyRecord model, bool showProject = false)
    {
        Model = model;
        // Copied into the observable backing field so a later preview assigned to the card raises
        // HasPreview; Model.Preview itself is not updated by that.
        _preview = model?.Preview;
        // Source project = the file name of the Revit project this family came from — shown on the
        // card when browsing every project at once. Empty when the path is unknown (eg in mock data).
        ProjectName = string.IsNullOrEmpty(model?.SourcePath) ? string.Empty : System.IO.Path.GetFileName(model!.SourcePath)!;
        // With every project loaded the card subtitle names the project instead of the category — the
        // category stays in the detail panel. In a single project, project == category, so fall back to it.
        ContextText = showProject ? ProjectName : Category;
    }

    public ProjectFamilyRecord Model { get; }

    public string Name => Model.Name;

    public string Category => Model.Category;

    /// <summary>The source Revit project's file name, or empty when unknown.</summary>
    public string ProjectName { get; }

    /// <summary>What the card subtitle shows: the project name when every project is loaded, else the category.</summary>
    public string ContextText { get; }

    public int TypeCount => Model.TypeCount;

    /// <summary>
    /// A count of exactly 1 picks the singular text, and every other count, including 0, the
    /// plural; the count fills the format placeholder.
    /// </summary>
    public string TypesText => string.Format(LocalizationService.GetString(Model.TypeCount == 1 ? "Purge_TypeSingular" : "Purge_TypePlural"), Model.TypeCount);

    public bool HasConflict => Model.HasConflict;

    /// <summary>Compact status badge text — "Conflict" when the record has a conflict, else "Read".</summary>
    public string StatusText => Model.HasConflict
        ? LocalizationService.GetString("Manage_PF_StatusConflict")
        : LocalizationService.GetString("Manage_PF_StatusRead");

    /// <summary>
    /// True when the family's preview image is available.
    /// </summary>
    public bool HasPreview => Preview is not null;

    [ObservableProperty]
    private ImageSource? _preview;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isVisible = true;

    partial void OnPreviewChanged(ImageSource? value) => OnPropertyChanged(nameof(HasPreview));
}
