using System.Collections.ObjectModel;
using Production.Services.Data;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields;

/// <summary>
/// Builds the typed field tree from a parsed schema. Unknown
/// types become read-only containers.
/// </summary>
public static class FieldViewModelFactory
{
    public static ObservableCollection<FieldViewModel> Build(FormSchema schema, IClock clock)
    {
        if (schema == null)
            throw new System.ArgumentNullException(nameof(schema));
        if (clock == null)
            throw new System.ArgumentNullException(nameof(clock));

        var collection = new ObservableCollection<FieldViewModel>();
        // Fields are added in schema order, one view model per definition.
        foreach (var definition in schema.Fields)
            collection.Add(BuildOne(definition, clock));

        return collection;
    }

    /// <summary>
    /// Rebuilds the field tree for a new schema, carrying over the
    /// values the user entered (or had seeded). Fields match on <see
    /// cref="FieldDefinition.Key"/>; a known field also has to keep its type,
    /// and an unknown field matches only when its raw type string is equal too.
    ///
    /// The new collection is handed back whole rather than patched in
    /// place.
    ///
    /// Carried fields come back with <see cref="FieldViewModel.IsTouched"/>
    /// preserved; old fields nobody placed come back in <c>DroppedFields</c>, with
    /// the keys of the ones the user had touched also in <c>DroppedTouched</c>.
    /// The dropped instances are the old ones, so their values are still readable.
    /// </summary>
    public static SchemaRebindResult Rebuild(
        FormSchema next,
        System.Collections.Generic.IEnumerable<FieldViewModel>? current,
        IClock clock)
    {
        if (next == null)
            throw new System.ArgumentNullException(nameof(next));
        if (clock == null)
            throw new System.ArgumentNullException(nameof(clock));

        // Null entries in the old tree are skipped so later key lookups never hit null.
        var before = new System.Collections.Generic.List<FieldViewModel>();
        if (current != null)
        {
            foreach (var vm in current)
            {
                if (vm != null)
                    before.Add(vm);
            }
        }

        var fields = new ObservableCollection<FieldViewModel>();
        var carried = new System.Collections.Generic.List<string>();
        // Ordinal, matching FindCarryable, so keys differing only in case count as different
        // fields.
        var usedKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        foreach (var definition in next.Fields)
        {
            // Every new definition gets a fresh instance; old instances are never reused in the
            // new tree.
            var vm = BuildOne(definition, clock);
            fields.Add(vm);

            var match = FindCarryable(before, definition);
            if (match == null)
                continue;

            // An enum value that the new schema's options no longer declare
            // would be seeded but match no option. It is not seeded: the field
            // starts empty, while the old field still counts as carried and is
            // not reported as dropped. An empty stored value carries over fine.
            if (vm is EnumFieldVm enumVm)
            {
                if (match.CurrentValue is string raw
                    && !string.IsNullOrEmpty(raw)
                    && enumVm.Options.Count > 0
                    && !System.Linq.Enumerable.Any(enumVm.Options,
                        o => string.Equals(o.Code, raw, System.StringComparison.Ordinal)))
                {
                    // Marking the key used keeps the old field out of DroppedFields even though
                    // its value was not seeded.
                    carried.Add(definition.Key);
                    usedKeys.Add(definition.Key);
                    continue;
                }
            }

            // Seed runs before IsTouched is copied; the new instance is untouched so Seed always
            // applies.
            vm.Seed(match.CurrentValue);
            // Copied after seeding, so a carried edited field still counts as touched in the new
            // tree.
            vm.IsTouched = match.IsTouched;
            carried.Add(definition.Key);
            usedKeys.Add(definition.Key);
        }

        var dropped = new System.Collections.Generic.List<FieldViewModel>();
        var touchedDropped = new System.Collections.Generic.List<string>();
        // Walks the old tree in order, so dropped lists keep the old field order.
        for (var i = 0; i < before.Count; i++)
        {
            if (usedKeys.Contains(before[i].Key))
                continue;

            dropped.Add(before[i]);
            if (before[i].IsTouched)
                touchedDropped.Add(before[i].Key);
        }

        return new SchemaRebindResult(fields, carried, dropped, touchedDropped);
    }

    /// <summary>
    /// Finds the old-tree field that may seed <paramref name="definition"/>.
    /// Returns null when there is none, or when there is one but its shape
    /// changed: a known field has to keep its type, and an unknown field only
    /// carries when its raw type is unchanged too.
    /// </summary>
    private static FieldViewModel? FindCarryable(
        System.Collections.Generic.List<FieldViewModel> before,
        FieldDefinition definition)
    {
        for (var i = 0; i < before.Count; i++)
        {
            var vm = before[i];
            // The first old field with this key decides; a later duplicate key is never
            // considered.
            if (!string.Equals(vm.Key, definition.Key, System.StringComparison.Ordinal))
                continue;

            // A key whose type changed yields no match rather than searching further.
            if (vm.Definition.Type != definition.Type)
                return null;

            if (definition.Type == FieldType.Unknown
                && !string.Equals(vm.Definition.RawType, definition.RawType, System.StringComparison.Ordinal))
            {
                return null;
            }

            return vm;
        }

        return null;
    }

    public static FieldViewModel BuildOne(FieldDefinition definition, IClock clock)
    {
        if (definition == null)
            throw new System.ArgumentNullException(nameof(definition));

        switch (definition.Type)
        {
            case FieldType.Text:
                return new TextFieldVm(definition);
            case FieldType.Number:
                return new NumberFieldVm(definition);
            case FieldType.Date:
                return new DateFieldVm(definition, clock);
            case FieldType.Percent:
                return new PercentFieldVm(definition);
            case FieldType.Bool:
                return new BoolFieldVm(definition);
            case FieldType.Enum:
                return new EnumFieldVm(definition);
            case FieldType.Image:
                return new ImageFieldVm(definition);
            // Any unlisted type, including Unknown, becomes an UnknownFieldVm.
            default:
                return new UnknownFieldVm(definition);
        }
    }
}
