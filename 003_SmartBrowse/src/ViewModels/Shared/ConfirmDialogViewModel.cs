namespace SmartBrowse.ViewModels.Shared;

/// <summary>
/// Shared yes/no confirmation dialog: title + message strings, no user editing.
/// Used by any code path that needs a modal confirm (export cancel, batch purge, etc.).
/// </summary>
public sealed class ConfirmDialogViewModel
{
    public string Title { get; }
    public string Message { get; }

    public ConfirmDialogViewModel(string title, string message)
    {
        // Null title or message becomes empty, so the bound text shows blank.
        Title = title ?? string.Empty;
        Message = message ?? string.Empty;
    }
}
