/*
 * Builds field view models from hand-made definitions, sets their text or values the way the view
 * would, and reads back the reason each gives for blocking a submit. The FieldSet helpers then
 * count and locate those reasons across an array of fields. The factory's Rebuild carries values
 * across a schema change and reports touched fields that were dropped. A fixed Clock is passed to
 * every factory call. The last test moves a difference line through its states and counts how
 * often its tick callback fires.
 */
using Production.Services.Data.Bcfzip;
using Production.Services.Data.CheckInSchema;
using Production.UI.ViewModels.CheckIn.Fields;
using Production.UI.ViewModels.Import;

namespace Lordador.Tests.ProductionUI;

/// <summary>The check-in form's field rules and the import review's line rules, as the views bind them.</summary>
public class CheckInAndImportViewModelTests
{
    /// <summary>
    /// Only key, type, required and settings vary here. The third argument is the type name in
    /// lower case, so FieldType.Number gives "number", and the key is repeated in the sixth
    /// position.
    /// </summary>
    private static FieldDefinition Def(string key, FieldType type, bool required, FieldSettings settings) =>
        new(key, type, type.ToString().ToLowerInvariant(), false, key, null, required, FieldWidth.Full, 0, settings);

    /// <summary>
    /// In the cases below, 25 is out of range and 7.5 is accepted, which fits 0 and 24 bounding the
    /// value.
    /// </summary>
    private static NumberFieldVm Hours(bool required) =>
        new(Def("hours", FieldType.Number, required, new NumberFieldSettings(0, 24, null, null)));

    /// <summary>
    /// Empty text is Required only when the field is required. Unparsable text such as "abc"
    /// reports OutOfRange even on an optional field, the same kind as a number past the bounds.
    /// </summary>
    [Theory]
    [InlineData("", true, MissingReasonKind.Required)]
    [InlineData("", false, null)]
    [InlineData("abc", false, MissingReasonKind.OutOfRange)]
    [InlineData("25", true, MissingReasonKind.OutOfRange)]
    [InlineData("7.5", true, null)]
    public void A_number_field_reports_what_blocks_the_submit(string text, bool required, MissingReasonKind? expected)
    {
        var field = Hours(required);
        // MissingReason is read straight after Text is set, so it follows the new text without any
        // other call.
        field.Text = text;
        Assert.Equal(expected, field.MissingReason);
    }

    [Fact]
    public void The_form_counts_only_required_fields_still_missing_and_knows_when_it_holds_a_draft()
    {
        var hours = Hours(required: true);
        var optional = Hours(required: false);
        var note = new TextFieldVm(Def("note", FieldType.Text, true, new TextFieldSettings(true, null)));
        var fields = new FieldViewModel[] { hours, optional, note };
        // None of the three fields holds any input yet, so there is no draft.
        Assert.False(FieldSet.HasDraft(fields));

        optional.Text = "99";   // out of range, but optional: not counted
        // The two counted are hours and note, which are both required and still empty.
        Assert.Equal(2, FieldSet.MissingCount(fields));
        // A single entry, even an invalid one in an optional field, makes the form a draft.
        Assert.True(FieldSet.HasDraft(fields));

        hours.Text = "8";
        note.Value = "Slab formwork";
        Assert.Equal(0, FieldSet.MissingCount(fields));
        // MissingCount is 0, yet FirstMissing returns optional because its 99 is out of range.
        // FirstMissing therefore looks at any field with a reason, while MissingCount skips
        // optional ones.
        Assert.Same(optional, FieldSet.FirstMissing(fields));
    }

    private sealed class Clock : global::Production.Services.Data.IClock
    {
        public DateTimeOffset Now => new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
        public DateTime Today => new(2026, 3, 2);
    }

    [Fact]
    public void A_schema_change_carries_typed_values_and_asks_before_dropping_touched_fields()
    {
        var clock = new Clock();
        var text = new TextFieldSettings(false, null);
        // The two schemas share only their field keys, since each gets a fresh Guid. Both fields
        // below receive user values.
        var before = FieldViewModelFactory.Build(new FormSchema(Guid.NewGuid(), 1, "org",
            new[] { Def("note", FieldType.Text, false, text), Def("weather", FieldType.Text, false, text) }), clock);
        ((TextFieldVm)before[0]).Value = "Slab poured";
        ((TextFieldVm)before[1]).Value = "Rain";

        // Version 2 keeps only "note". Rebuild gets the old view models so it can carry their
        // values over.
        var result = FieldViewModelFactory.Rebuild(new FormSchema(Guid.NewGuid(), 2, "org",
            new[] { Def("note", FieldType.Text, false, text) }), before, clock);

        var note = Assert.IsType<TextFieldVm>(Assert.Single(result.Fields));
        // The carried field keeps both its value and its touched flag.
        Assert.Equal("Slab poured", note.Value);
        Assert.True(note.IsTouched);
        // "weather" held a user value and has no place in the new schema, so it is listed by key
        // and the rebuild asks for confirmation.
        Assert.Equal(new[] { "weather" }, result.DroppedTouched);
        Assert.True(result.AsksToConfirm);
    }

    [Fact]
    public void The_default_schemas_required_work_kind_can_be_answered()
    {
        var fields = FieldViewModelFactory.Build(DefaultCheckInSchema.Build(), new Clock());
        // Single fails if the work-kind key is absent or appears twice in the default schema.
        var kind = Assert.IsType<EnumFieldVm>(fields.Single(f => f.Key == DefaultCheckInSchema.KeyWorkKind));
        Assert.Equal(MissingReasonKind.Required, kind.MissingReason);

        // The option is picked through ChooseCommand, as a button would do it. Assert.Single also
        // checks that "welding" occurs exactly once among the options.
        kind.ChooseCommand.Execute(Assert.Single(kind.Options, o => o.Code == "welding"));

        Assert.Null(kind.MissingReason);
    }

    [Fact]
    public void A_review_line_is_untickable_once_applied_and_a_lost_connection_lets_it_be_ticked_again()
    {
        var ticks = 0;
        var diff = new HeaderDifference { Field = DifferenceField.Status, Ours = "open", Theirs = "closed", PatchValue = "closed" };
        // The translator returns each key unchanged, so StateText shows the raw resource key. The
        // callback increments ticks each time it runs.
        var line = new DifferenceLineViewModel(diff, key => key, DateTimeOffset.UtcNow, () => ticks++);
        // A difference that carries a PatchValue starts out tickable.
        Assert.True(line.CanTick);

        line.IsTicked = true;
        // Showing Applied clears the tick and stops further ticking.
        line.Show(DifferenceLineState.Applied);
        Assert.False(line.IsTicked);
        Assert.False(line.CanTick);
        Assert.Equal("Import_DiffApplied", line.StateText);
        Assert.Equal(2, ticks); // ticked, then cleared: the apply button is recomputed both times

        // Offline makes the line tickable again after it was Applied.
        line.Show(DifferenceLineState.Offline);
        Assert.True(line.CanTick);

        // This difference has no PatchValue, so the line is informational from the start and can
        // never be ticked.
        var infoOnly = new DifferenceLineViewModel(
            new HeaderDifference { Field = DifferenceField.Title, Ours = "A", Theirs = "B" }, key => key, DateTimeOffset.UtcNow, () => { });
        Assert.False(infoOnly.CanTick);
        Assert.Equal("Import_DiffInfoOnly", infoOnly.StateText);
    }
}
