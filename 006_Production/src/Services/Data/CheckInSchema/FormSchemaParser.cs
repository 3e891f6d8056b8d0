/*
 * Turns resolved check-in schema JSON into a FormSchema of field definitions and throws
 * FormSchemaException on a structural fault. Parse first checks the root's id, version and fields
 * array. It then walks the fields in document order: each key is trimmed and must be unique, and
 * TypeOf maps the type string. SettingsOf builds the typed settings, which the width rule then
 * reads. SystemFieldKeys is a separate lookup of reserved slot names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Production.Services.Data.CheckInSchema;

/// <summary>
/// Reads a resolved schema document:
/// <c>{"schema_id","version","resolved_from","fields":[{"key","type","system","label","label_key",
/// "required","width","order","settings":{…}}]}</c>. An unknown field type is kept as
/// <see cref="FieldType.Unknown"/>; a structural fault throws <see cref="FormSchemaException"/>.
/// </summary>
public static class FormSchemaParser
{
    public static FormSchema Parse(string json)
    {
        JObject root;
        // A null input is read as empty text, which fails to parse and is rethrown as a schema
        // fault.
        try { root = JObject.Parse(json ?? ""); }
        catch (JsonException ex) { throw new FormSchemaException("the schema is not a JSON object", ex); }

        if (!Guid.TryParse((string?)root["schema_id"], out var schemaId))
            throw new FormSchemaException("schema_id is missing or not a uuid");
        // Only an integer token passes, so 3.0 or "3" is rejected and the (int) cast in the return
        // cannot fail.
        if (root["version"]?.Type != JTokenType.Integer)
            throw new FormSchemaException("version is missing or not an integer");
        if (root["fields"] is not JArray fields)
            throw new FormSchemaException("fields is missing or not an array");

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<FieldDefinition>();
        foreach (var token in fields)
        {
            if (token is not JObject f) throw new FormSchemaException("a field is not an object");
            // Keys are trimmed before the uniqueness check, so " depth" and "depth" are
            // duplicates; the comparison is ordinal, so "Depth" and "depth" are not.
            string? key = ((string?)f["key"])?.Trim();
            if (string.IsNullOrEmpty(key)) throw new FormSchemaException("a field has no key");
            if (!seen.Add(key)) throw new FormSchemaException($"duplicate field key '{key}'");

            string rawType = (string?)f["type"] ?? "";
            FieldType type = TypeOf(rawType);
            var settings = f["settings"] as JObject ?? new JObject();
            // Only the exact lowercase "half" gives half width; anything else, a missing value
            // included, gives full width.
            FieldWidth width = string.Equals((string?)f["width"], "half", StringComparison.Ordinal) ? FieldWidth.Half : FieldWidth.Full;
            var built = SettingsOf(type, settings, key);
            // A type that cannot be drawn at half width takes the full row.
            if (type is FieldType.Image or FieldType.Unknown || built is TextFieldSettings { Multiline: true }) width = FieldWidth.Full;

            // Missing system and required flags read as false and a missing order as 0; the raw
            // type string is kept next to the parsed type.
            list.Add(new FieldDefinition(key, type, rawType,
                isSystem: (bool?)f["system"] ?? false,
                label: (string?)f["label"],
                labelKey: (string?)f["label_key"],
                isRequired: (bool?)f["required"] ?? false,
                width: width,
                order: (int?)f["order"] ?? 0,
                built));
        }
        // resolved_from falls back to "fetched" when it is absent.
        return new FormSchema(schemaId, (int)root["version"]!, (string?)root["resolved_from"] ?? "fetched", list);
    }

    private static FieldType TypeOf(string raw) => raw switch
    {
        "text" => FieldType.Text,
        "number" => FieldType.Number,
        "percent" => FieldType.Percent,
        "date" => FieldType.Date,
        "bool" => FieldType.Bool,
        "enum" => FieldType.Enum,
        "image" => FieldType.Image,
        _ => FieldType.Unknown,
    };

    private static FieldSettings? SettingsOf(FieldType type, JObject s, string key)
    {
        try
        {
            // Each branch reads only the settings keys its type uses, and any other keys are
            // ignored.
            switch (type)
            {
                case FieldType.Text: return new TextFieldSettings((bool?)s["multiline"] ?? false, (int?)s["max_length"]);
                case FieldType.Number: return new NumberFieldSettings((double?)s["min"], (double?)s["max"], (double?)s["step"], (string?)s["unit"]);
                case FieldType.Date: return new DateFieldSettings((bool?)s["allow_future"] ?? false, (int?)s["max_past_days"]);
                case FieldType.Percent: return new PercentFieldSettings((string?)s["seed_from"]);
                case FieldType.Bool: return new BoolFieldSettings((bool?)s["default"] ?? false);
                case FieldType.Enum:
                    // Entries that are not objects are dropped, and a missing options array gives
                    // an empty list. An option without a code throws, and a missing label falls
                    // back to the code.
                    var options = (s["options"] as JArray ?? new JArray()).OfType<JObject>()
                        .Select(o => new EnumFieldOption((string?)o["code"] ?? throw new FormSchemaException($"an option of '{key}' has no code"),
                            (string?)o["label"] ?? (string)o["code"]!))
                        .ToList();
                    return new EnumFieldSettings(options, (string?)s["display"]);
                case FieldType.Image:
                    // An image field must state an integer max; without it the whole schema is
                    // rejected.
                    if (s["max"]?.Type != JTokenType.Integer) throw new FormSchemaException($"image field '{key}' has no max");
                    return new ImageFieldSettings((int)s["max"]!);
                // Unknown types carry no settings, which the width rule above treats as full
                // width.
                default: return null;
            }
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or ArgumentException or OverflowException)
        {
            throw new FormSchemaException($"settings of '{key}' do not fit its type", ex);
        }
    }
}

/// <summary>The names of the entry's system slots, which a form value may never take.</summary>
public static class SystemFieldKeys
{
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
        { "work_date", "hours", "work_kind", "progress", "status" };

    /// <summary>
    /// Null is never reserved, and matching is ordinal, so "Hours" is not reserved.
    /// </summary>
    public static bool IsReserved(string? key) => key != null && Reserved.Contains(key);
}
