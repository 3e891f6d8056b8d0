using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;

namespace SmartBrowse.ViewModels.Shared;

/// <summary>
/// VM for the type-rename dialog: validates the new name against the family's
/// other types (empty / duplicate → message) and exposes ValidationMessage +
/// CanConfirm so the view's OK button can't apply an invalid name.
/// </summary>
public partial class RenameTypeDialogViewModel : ObservableObject
{
    private readonly string                  _originalName;
    private readonly HashSet<string>         _siblingNames;

    public RenameTypeDialogViewModel(string currentName, IEnumerable<string> siblingNames)
    {
        _originalName = currentName;
        // Sibling names compare case-insensitively, so "Type A" and "type a" count as the same
        // name.
        _siblingNames = new HashSet<string>(siblingNames, StringComparer.OrdinalIgnoreCase);
        // Sets the field directly so no change notifications fire before the view binds.
        _newName = currentName;
    }

    public string OriginalName => _originalName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasValidationError))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private string _newName = string.Empty;

    /// <summary>Localised validation error or null when the name is acceptable.</summary>
    public string? ValidationMessage
    {
        get
        {
            if (string.IsNullOrWhiteSpace(NewName))
                return LocalizationService.GetString("Lib_Rename_NameEmpty");

            var trimmed = NewName.Trim();
            // A name equal to the current one, ignoring case, is allowed, so a case-only change
            // such as "door" to "Door" passes.
            if (_siblingNames.Contains(trimmed) && !trimmed.Equals(_originalName, StringComparison.OrdinalIgnoreCase))
                return LocalizationService.GetString("Lib_Rename_NameExists");

            return null;
        }
    }

    public bool HasValidationError => ValidationMessage is not null;
    /// <summary>
    /// The blank-name check repeats the one in ValidationMessage, so a blank name can never be
    /// confirmed.
    /// </summary>
    public bool CanConfirm         => !HasValidationError && !string.IsNullOrWhiteSpace(NewName);
}
