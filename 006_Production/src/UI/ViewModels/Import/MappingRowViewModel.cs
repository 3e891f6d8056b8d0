/*
 * Holds one mappable field's labels, its choice options and the current choice for the mapping
 * window. A choice made through Selected is stored, announced and then passed to the callback
 * given at construction. Show lets the owner set the choice and the highlight without that
 * callback running, so updates coming from the owner do not loop back into it.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Services.Data.Bcfzip;

namespace Production.UI.ViewModels.Import;

/// <summary>One row of the field-mapping window.</summary>
internal sealed partial class MappingRowViewModel : ObservableObject
{
    /// <summary>
    /// Run by the Selected setter after the new choice is stored and announced, so the owner sees
    /// the row already updated.
    /// </summary>
    private readonly Action<MappingRowViewModel, MappingChoice> _chosen;
    private MappingChoice _selected;

    /// <summary>Whether this row is highlighted.</summary>
    [ObservableProperty] private bool _isHighlighted;

    /// <summary>Whether the combobox is enabled.</summary>
    [ObservableProperty] private bool _canEdit;

    public MappingRowViewModel(
        MappingRow row, string fieldLabel, string fileLabel,
        IReadOnlyList<MappingChoice> options, MappingChoice selected,
        Action<MappingRowViewModel, MappingChoice> chosen)
    {
        Field = row.Field;
        FileKey = row.FileLabel;
        FieldLabel = fieldLabel;
        FileLabel = fileLabel;
        Options = options;
        _selected = selected;
        _chosen = chosen;
        IsHighlighted = row.IsHighlighted;
    }

    /// <summary>The mappable field this row assigns.</summary>
    public MappingField Field { get; }

    public string FileKey { get; }

    public string FieldLabel { get; }

    public string FileLabel { get; }

    public IReadOnlyList<MappingChoice> Options { get; }

    public MappingChoice Selected
    {
        get => _selected;
        set
        {
            // Null is ignored, and choices are compared by reference, so picking the same instance
            // again neither notifies nor calls back.
            if (value is null || ReferenceEquals(value, _selected)) return;
            _selected = value;
            OnPropertyChanged();
            _chosen(this, value);
        }
    }

    /// <summary>Puts a choice on the row without re-running the rules.</summary>
    internal void Show(MappingChoice selected, bool highlighted)
    {
        IsHighlighted = highlighted;
        // The highlight is applied first, so it changes even when the choice is the same.
        if (ReferenceEquals(selected, _selected)) return;
        _selected = selected;
        OnPropertyChanged(nameof(Selected));
    }
}
