namespace Production.Services.Data.CheckInSchema;

/// <summary>The per-type settings of a <see cref="FieldDefinition"/>.</summary>
public abstract class FieldSettings
{
    protected FieldSettings()
    {
    }
}

/// <summary>text: single or multi-line, with an optional length cap.</summary>
public sealed class TextFieldSettings : FieldSettings
{
    public bool Multiline { get; }

    public int? MaxLength { get; }

    public TextFieldSettings(bool multiline, int? maxLength)
    {
        Multiline = multiline;
        MaxLength = maxLength;
    }
}

/// <summary>number: optional inclusive bounds, a step and a unit.</summary>
public sealed class NumberFieldSettings : FieldSettings
{
    public double? Min { get; }

    public double? Max { get; }

    public double? Step { get; }

    public string? Unit { get; }

    public NumberFieldSettings(double? min, double? max, double? step, string? unit)
    {
        Min = min;
        Max = max;
        Step = step;
        Unit = unit;
    }
}

/// <summary>date: whether a future date is allowed, and how far back a date may go.</summary>
public sealed class DateFieldSettings : FieldSettings
{
    public bool AllowFuture { get; }

    public int? MaxPastDays { get; }

    public DateFieldSettings(bool allowFuture, int? maxPastDays)
    {
        AllowFuture = allowFuture;
        MaxPastDays = maxPastDays;
    }
}

/// <summary>percent: the source the value is pre-filled from.</summary>
public sealed class PercentFieldSettings : FieldSettings
{
    public string? SeedFrom { get; }

    public PercentFieldSettings(string? seedFrom)
    {
        SeedFrom = seedFrom;
    }
}

/// <summary>bool: the default value.</summary>
public sealed class BoolFieldSettings : FieldSettings
{
    public bool Default { get; }

    public BoolFieldSettings(bool @default)
    {
        Default = @default;
    }
}

/// <summary>enum: the closed option set (never null) and its display style.</summary>
public sealed class EnumFieldSettings : FieldSettings
{
    public IReadOnlyList<EnumFieldOption> Options { get; }

    public string? Display { get; }

    public EnumFieldSettings(IReadOnlyList<EnumFieldOption>? options, string? display)
    {
        // A null option set becomes empty, so callers never need a null check and the enum rule
        // reads it as "accept any code".
        Options = options ?? Array.Empty<EnumFieldOption>();
        Display = display;
    }
}

/// <summary>image: the capture cap.</summary>
public sealed class ImageFieldSettings : FieldSettings
{
    /// <summary>
    /// Stored without any bounds check; enforcing the cap is left to the form surface.
    /// </summary>
    public int Max { get; }

    public ImageFieldSettings(int max)
    {
        Max = max;
    }
}
