namespace Production.UI.ViewModels.Dialogs;

using Production.Models;

/// <summary>
/// Display row for a project picker: the project and its label.
/// </summary>
public sealed class ProjectOptionViewModel
{
    /// <summary>
    /// Neither argument is checked; both are stored exactly as passed.
    /// </summary>
    public ProjectOptionViewModel(SqmProject model, string label)
    {
        Model = model;
        Label = label;
    }

    public SqmProject Model { get; }
    public string Label { get; }
}
