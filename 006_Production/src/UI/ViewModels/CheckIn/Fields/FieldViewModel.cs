using CommunityToolkit.Mvvm.ComponentModel;
using Production.Services.Data;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields;

/// <summary>
/// Base for one renderable check-in field.
/// </summary>
public abstract partial class FieldViewModel : ObservableObject
{
    [ObservableProperty] private string? _displayLabel;
    [ObservableProperty] private string? _displayHint;

    [ObservableProperty]
    private bool _isRequired;

    [ObservableProperty] private bool _isTouched;

    /// <summary>
    /// Raised only while Seed runs, so edit hooks fired by SeedCore do not mark the field touched.
    /// </summary>
    private bool _isSeeding;

    protected FieldViewModel(FieldDefinition definition)
    {
        Definition = definition ?? throw new System.ArgumentNullException(nameof(definition));
        // Starts from the schema flag; the form may later clear it, which is what
        // IsRequirementRelaxed reports.
        _isRequired = definition.IsRequired;
        _displayLabel = definition.Label;
    }

    public FieldDefinition Definition { get; }

    public string Key => Definition.Key;

    public string Label => Definition.Label;

    public string? LabelKey => Definition.LabelKey;

    public bool IsSystem => Definition.IsSystem;

    public bool IsFullWidth => Definition.Width == FieldWidth.Full;

    /// <summary>
    /// True when the schema marks this field required but the form
    /// relaxed the requirement for this submission.
    /// </summary>
    public bool IsRequirementRelaxed => Definition.IsRequired && !IsRequired;

    /// <summary>
    /// Seeds the bound value — from a draft or a carry-over. Leaves
    /// a touched field alone: entered data always wins over what it is
    /// replaced by.
    /// </summary>
    public void Seed(object? value)
    {
        // A touched field keeps its value; a draft or carry-over never overwrites user input.
        if (IsTouched)
            return;

        _isSeeding = true;
        // The finally lowers the guard even if SeedCore throws, otherwise every later edit would
        // be ignored by Touch.
        try
        {
            SeedCore(value);
        }
        finally
        {
            _isSeeding = false;
        }
    }

    /// <summary>
    /// Concrete fields call this from an edit hook. It does nothing while
    /// <see cref="SeedCore"/> runs, where the seeding guard is up.
    /// </summary>
    protected void Touch()
    {
        if (_isSeeding)
            return;

        IsTouched = true;
    }

    partial void OnIsRequiredChanged(bool value)
    {
        // Both derived properties read IsRequired, so bindings must be told they may have changed.
        OnPropertyChanged(nameof(IsRequirementRelaxed));
        OnPropertyChanged(nameof(MissingReason));
    }

    protected abstract void SeedCore(object? value);

    /// <returns>The value the Revit side writes for this row.</returns>
    public abstract object? ToPayload();

    /// <summary>
    /// Current payload-shaped value — how a schema rebuild reads the field.
    /// </summary>
    public abstract object? CurrentValue { get; }

    /// <summary>
    /// Why this field keeps the submit disabled, or null when it
    /// doesn't.
    /// </summary>
    public abstract MissingReasonKind? MissingReason { get; }
}
