using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartBrowse.ViewModels.Shared;

/// <summary>ViewModel for the delete confirmation dialog.</summary>
public sealed class DeleteConfirmationDialogViewModel : ObservableObject
{
    /// <summary>Name of the type / element the user tried to delete.</summary>
    public string TypeName { get; }

    public DeleteConfirmationDialogViewModel(string typeName)
    {
        // The name is stored as given. Null is not replaced, and the dialog text then shows
        // nothing.
        TypeName = typeName;
    }
}
