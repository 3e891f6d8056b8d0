using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace SmartBrowse.ViewModels.Shared;

/// <summary>
/// ViewModel for the error dialog displayed to the user upon exceptions.
/// </summary>
public sealed class ErrorDialogViewModel : ObservableObject
{
    /// <summary>
    /// Title bar / window title.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Detailed error message text.
    /// </summary>
    public string Message { get; }

    public ErrorDialogViewModel(string title, string message)
    {
        // Unlike ConfirmDialogViewModel, null values are kept as they are. Bound text then shows
        // empty.
        Title = title;
        Message = message;
    }
}
