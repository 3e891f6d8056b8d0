namespace Production.Services.Data.CheckInSchema;

/// <summary>One closed option of an enum field: its stored code and its label.</summary>
public sealed class EnumFieldOption
{
    /// <summary>The stored code an answer holds.</summary>
    public string Code { get; }

    /// <summary>The option's display label.</summary>
    public string Label { get; }

    /// <summary>
    /// Neither value is checked here, so null can reach Code or Label.
    /// </summary>
    public EnumFieldOption(string code, string label)
    {
        Code = code;
        Label = label;
    }
}
