using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Production.Services.Data;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields;

/// <summary>
/// An image/file field: up to <see cref="ImageFieldSettings.Max"/> content
/// keys, written back as a string array.
///
/// There is no picker here: empty slots ARE the button to
/// add, filled slots ARE the item to remove. The panel owns capturing,
/// drag&amp;drop and file dialogs — each calls back through an injected
/// action so this ViewModel stays environment-free.
/// </summary>
public sealed partial class ImageFieldVm : FieldViewModel
{
    [ObservableProperty] private bool _isAddEnabled = true;
    [ObservableProperty] private bool _isCaptureEnabled = true;

    [ObservableProperty] private System.Collections.IEnumerable? _tiles;
    [ObservableProperty] private string? _addTooltip;
    [ObservableProperty] private string? _captureTooltip;

    public ImageFieldVm(FieldDefinition definition)
        : base(definition)
    {
        // Without image settings the field defaults to a maximum of four keys.
        Settings = definition.Settings as ImageFieldSettings ?? new ImageFieldSettings(4);

        // Any change to Keys, including Clear during seeding, refreshes the derived properties;
        // Touch ignores it while seeding.
        Keys.CollectionChanged += (_, __) =>
        {
            Touch();
            OnPropertyChanged(nameof(MissingReason));
            OnPropertyChanged(nameof(CanAddMore));
            OnPropertyChanged(nameof(TileColumns));
        };
    }

    public ImageFieldSettings Settings { get; }

    public ObservableCollection<string> Keys { get; } =
        new ObservableCollection<string>();

    /// <summary>
    /// Example: with Max 4 and three keys, one more can be added.
    /// </summary>
    public bool CanAddMore => Keys.Count < Settings.Max;
    public System.Func<System.Threading.Tasks.Task>? CaptureRequested { get; set; }
    public System.Func<System.Threading.Tasks.Task>? AttachRequested { get; set; }

    /// <summary>Raised to remove the given tile; the panel handles it.</summary>
    public System.Action<object?>? RemoveRequested { get; set; }

    public System.Func<string[], System.Threading.Tasks.Task>? DropRequested { get; set; }

    /// <summary>Lets the panel rebuild the capture entries' availability.</summary>
    public System.Action? MenuOpening { get; set; }

    /// <summary>Column count the slot row lays out in — the key count, never below three.</summary>
    public int TileColumns => Keys.Count <= 3
        ? 3
        : Keys.Count;

    public void AddKey(string key)
    {
        // Empty keys and keys past the limit are ignored silently, so Keys never exceeds
        // Settings.Max.
        if (string.IsNullOrEmpty(key) || !CanAddMore)
            return;

        Keys.Add(key);
    }

    public void RemoveKey(string key)
    {
        if (string.IsNullOrEmpty(key))
            return;
        // Removes the first matching occurrence only; an absent key is a no-op.
        Keys.Remove(key);
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task Capture()
    {
        // Both the limit and a missing panel callback make the command do nothing.
        if (!CanAddMore || CaptureRequested == null)
            return;

        await CaptureRequested();
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task Attach()
    {
        if (!CanAddMore || AttachRequested == null)
            return;

        await AttachRequested();
    }

    /// <summary>The tile's remove hook — removes the given key.</summary>
    [RelayCommand]
    private void Remove(string? key) => RemoveKey(key!);

    /// <summary>The context menu's remove entry, forwarded to the panel.</summary>
    [RelayCommand]
    private void RemoveTile(object? tile)
    {
        if (tile == null) return;
        RemoveRequested?.Invoke(tile);
    }

    /// <summary>Forwards dropped files to the panel.</summary>
    public System.Threading.Tasks.Task NotifyDrop(string[] paths)
    {
        // Nothing is forwarded when no handler is set or no paths were dropped.
        if (DropRequested == null || paths == null || paths.Length == 0)
            return System.Threading.Tasks.Task.CompletedTask;

        return DropRequested(paths);
    }

    public void NotifyMenuOpening() => MenuOpening?.Invoke();

    public override MissingReasonKind? MissingReason =>
        FieldRules.ImageMissingReason(IsRequired, Keys.Count);

    public override object? CurrentValue =>
        Keys.Count == 0 ? null : new System.Collections.Generic.List<string>(Keys).ToArray();

    protected override void SeedCore(object? value)
    {
        // Clearing first makes seeding replace the keys rather than append.
        Keys.Clear();
        if (value is System.Collections.Generic.IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                // Extra keys beyond Max are cut off; empty keys are skipped and do not use a slot.
                if (Keys.Count >= Settings.Max)
                    break;

                if (!string.IsNullOrEmpty(key))
                    Keys.Add(key);
            }
        }
    }

    public override object? ToPayload() =>
        Keys.Count == 0 ? null : new System.Collections.Generic.List<string>(Keys).ToArray();
}
