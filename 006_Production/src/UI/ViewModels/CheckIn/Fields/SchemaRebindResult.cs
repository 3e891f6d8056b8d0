namespace Production.UI.ViewModels.CheckIn.Fields;

/// <summary>
/// Outcome of <see cref="FieldViewModelFactory.Rebuild"/> — the new tree
/// plus what it did with the old one.
/// </summary>
public sealed class SchemaRebindResult
{
    public SchemaRebindResult(
        System.Collections.ObjectModel.ObservableCollection<FieldViewModel> fields,
        System.Collections.Generic.IReadOnlyList<string> carried,
        System.Collections.Generic.IReadOnlyList<FieldViewModel> droppedFields,
        System.Collections.Generic.IReadOnlyList<string> droppedTouched)
    {
        Fields = fields;
        Carried = carried;
        DroppedFields = droppedFields;
        DroppedTouched = droppedTouched;
    }

    public System.Collections.ObjectModel.ObservableCollection<FieldViewModel> Fields { get; }

    public System.Collections.Generic.IReadOnlyList<string> Carried { get; }

    /// <summary>
    /// Old-tree fields the new schema no longer declares.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<FieldViewModel> DroppedFields { get; }

    /// <summary>
    /// Keys of the dropped fields the user had touched — a replace
    /// confirms when present.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> DroppedTouched { get; }

    /// <summary>
    /// Keys of every dropped field, derived from <see cref="DroppedFields"/>.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Dropped
    {
        get
        {
            // A new list is built on every read; callers get a snapshot, not a live view of
            // DroppedFields.
            var keys = new System.Collections.Generic.List<string>(DroppedFields.Count);
            for (var i = 0; i < DroppedFields.Count; i++)
                keys.Add(DroppedFields[i].Key);
            return keys;
        }
    }

    /// <summary>
    /// Only touched dropped fields ask for confirmation; untouched ones are dropped silently.
    /// </summary>
    public bool AsksToConfirm => DroppedTouched.Count > 0;
}
