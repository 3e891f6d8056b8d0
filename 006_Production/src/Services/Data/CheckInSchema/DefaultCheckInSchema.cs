using Lordador.UI.Helpers;

namespace Production.Services.Data.CheckInSchema;

/// <summary>
/// The day-one schema every check-in runs: THE EXISTING LOG FIELDS and nothing more,
/// kept <b>structurally identical</b> to the hard-coded <c>CheckInDrawer</c> form it
/// replaces — with <c>progress</c> folded in per the owner's
/// direction, as an optional (empty) slider, and <c>shots</c> (the evidence
/// strip, images not files) added since v1.3.3. Zero extra fields.
///
/// <para><b>Deliberately NOT the hardware standard</b> (container / seal / gps / temp /
/// serial): that schema "is curated, not shipped by default". Two unrelated
/// constants — <c>Defaults/StandardCheckInSchema_v1.json</c> in
/// <c>Lordador.Auth.Supabase</c>, which seeds the welding context's forms, is NOT this
/// one (the regression guard in <c>DefaultCheckInSchemaTests</c> pins that distinction).
/// </para>
///
/// <para>Type choices: <c>work_kind</c> is an <c>enum</c> — the <c>chips</c> display
/// reproducing the drawer's two-style kind row (welding / sandblast) — and <c>shots</c>
/// is an <c>image</c> strip with a 4-capture cap. <c>progress</c> is the <c>percent</c>
/// type with <c>seed_from "project.progress"</c>: it PRE-FILLS the slider to the
/// project's on-disk <c>%COMPLETE</c> and never overwrites it when that is absent — the
/// existing drawer's behaviour. It is OPTIONAL and its value still rides the entry's
/// top-level <c>progress</c>. The labels are the existing resource keys so
/// WorkTemplatesManager's <c>LocalizeField</c> resolves them exactly as it does for any
/// v1.3.0 field.
/// </para>
/// </summary>
public static class DefaultCheckInSchema
{
    /// <summary>The stable schema id (deterministic mock seeding — never
    /// <c>Guid.NewGuid()</c> per launch).</summary>
    public static readonly Guid SchemaId = new("00000000-0000-0000-0000-000000000001");

    /// <summary>The kind field's key — the nomination criterion reads it.</summary>
    public const string KeyWorkKind = "work_kind";

    /// <summary>The work date field's key.</summary>
    public const string KeyWorkDate = "work_date";

    /// <summary>The hours field's key.</summary>
    public const string KeyHours = "hours";

    /// <summary>The progress field's key — the existing <c>CheckInDrawer</c> slider,
    /// optional with its value still riding the entry's <c>progress</c>.</summary>
    public const string KeyProgress = "progress";

    /// <summary>The free-text note's key.</summary>
    public const string KeyNote = "f_note";

    /// <summary>The evidence-shots strip's key (images, not files).</summary>
    public const string KeyShots = "f_shots";

    /// <summary>
    /// Version 0 marks the bundled schema that has no publish row.
    /// </summary>
    public static FormSchema Build() => new(
        schemaId: SchemaId,
        version: 0,
        resolvedFrom: "default",
        fields: new[]
        {
            new FieldDefinition(KeyWorkKind, FieldType.Enum, "enum",
                isSystem: true, label: null, labelKey: "Pointage_Kind",
                isRequired: true, width: FieldWidth.Full, order: 10,
                new EnumFieldSettings(new[]
                {
                    new EnumFieldOption("welding", LocalizationService.GetString("Pointage_Kind_Welding")),
                    new EnumFieldOption("sandblast", LocalizationService.GetString("Pointage_Kind_Sandblast")),
                }, display: "chips")),
            new FieldDefinition(KeyWorkDate, FieldType.Date, "date",
                isSystem: true, label: null, labelKey: "Pointage_Date",
                isRequired: true, width: FieldWidth.Half, order: 20,
                new DateFieldSettings(allowFuture: false, maxPastDays: null)),
            new FieldDefinition(KeyHours, FieldType.Number, "number",
                isSystem: true, label: null, labelKey: "Pointage_Hours",
                isRequired: true, width: FieldWidth.Half, order: 30,
                new NumberFieldSettings(min: 0.25, max: 24, step: 0.25, unit: "h")),
            // Progress — the slider the drawer has always carried, FOLDED IN as an
            // optional percent (the owner's direction): the entry's progress still
            // travels through the top-level column. The type seeds it from the
            // project's on-disk %COMPLETE and leaves it untouched when there is none.
            new FieldDefinition(KeyProgress, FieldType.Percent, "percent",
                isSystem: true, label: null, labelKey: "Pointage_Progress",
                isRequired: false, width: FieldWidth.Full, order: 40,
                new PercentFieldSettings("project.progress")),
            new FieldDefinition(KeyShots, FieldType.Image, "image",
                isSystem: false, label: null, labelKey: "Pointage_Shots",
                isRequired: true, width: FieldWidth.Full, order: 50,
                new ImageFieldSettings(4)),
            new FieldDefinition(KeyNote, FieldType.Text, "text",
                isSystem: false, label: null, labelKey: "Pointage_Note",
                isRequired: false, width: FieldWidth.Full, order: 60,
                new TextFieldSettings(multiline: true, maxLength: 280)),
        });
}
