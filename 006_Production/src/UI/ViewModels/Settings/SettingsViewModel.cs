/*
 * Keeps a settings panel in sync with user preferences, the current theme, the UI language,
 * licence details and a per-document exchange frame, and writes each choice back as soon as it
 * changes. Most bound values are written from their generated change handlers, directly to
 * preferences or to the theme and localization services. The exchange frame is different: it is
 * read from and written to the document through the viewpoint service. A generation counter drops
 * stale reads, and a flag stops a mirrored value from being written back. Theme changes arrive
 * through a static event that DetachLocalization unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Production.Services;
using Production.Services.Data.Viewpoints;
using Production.Services.Licensing;
using Production.Services.Revit;

namespace Production.UI.ViewModels.Settings;

/// <summary>
/// Settings scene: general, appearance and licence. Choices apply in place.
/// </summary>
public sealed partial class SettingsViewModel : SectionViewModelBase
{
    /// <summary>
    /// Raised only by the Close command; the handler decides what closing means.
    /// </summary>
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Raised only after a density differing from the stored preference has been written to
    /// preferences.
    /// </summary>
    public event EventHandler? DensityChanged;
    /// <summary>
    /// Carries the raw anchor string from GoTo, sent after ActiveAnchor is updated.
    /// </summary>
    public event EventHandler<string>? AnchorRequested;

    /// <summary>
    /// GoTo accepts any non-empty string, so an anchor other than these three leaves all three
    /// IsXAnchor flags false.
    /// </summary>
    public const string AnchorGeneral = "general";
    public const string AnchorAppearance = "appearance";
    public const string AnchorLicense = "license";

    private readonly ProductionPreferences _prefs;
    private readonly ILicenseInfoProvider _license;
    private readonly IRevitViewpointService _revit;

    // ── Sub nav (APP) ───────────────────────────────────────────────────────────
    [ObservableProperty]
    private string _activeAnchor = AnchorGeneral;

    // ── Appearance ──────────────────────────────────────────────────────────────
    [ObservableProperty]
    private bool _isDark;

    [ObservableProperty]
    private bool _isLight;

    public ObservableCollection<LanguageOption> Languages { get; } = new();

    [ObservableProperty]
    private LanguageOption _selectedLanguage;

    public ObservableCollection<DensityOption> DensityOptions { get; } = new();

    [ObservableProperty]
    private DensityOption _selectedDensity;

    // ── General toggles ─────────────────────────────────────────────────────────
    [ObservableProperty]
    private bool _syncOnLoad;

    [ObservableProperty]
    private bool _confirmDelete;

    // ── BCF exchange frame ──────────────────────────────────────────────────────

    /// <summary>
    /// The exchange-frame options (Shared / ProjectBase / Internal). The choice is written to the
    /// document, never to user preferences.
    /// </summary>
    public IReadOnlyList<ExchangeFrameOption> ExchangeFrameOptions { get; } =
    new[]
    {
        new ExchangeFrameOption(ExchangeFrameKind.Shared, "Bcf_Frame_Shared"),
        new ExchangeFrameOption(ExchangeFrameKind.ProjectBase, "Bcf_Frame_ProjectBase"),
        new ExchangeFrameOption(ExchangeFrameKind.Internal, "Bcf_Frame_Internal")
    };

    /// <summary>Null when no document provides an exchange frame.</summary>
    [ObservableProperty]
    private ExchangeFrameOption? _selectedExchangeFrame;

    [ObservableProperty]
    private bool _hasFrameDocument;

    [ObservableProperty]
    private string _frameError = string.Empty;

    /// <summary>
    /// True while ApplyFrame mirrors the document value, so OnSelectedExchangeFrameChanged skips
    /// writing that same value back.
    /// </summary>
    private bool _applyingFrame;
    /// <summary>
    /// Bumped by each refresh so only the newest read is applied. If refresh A gets 1 and refresh B
    /// gets 2, A finishing last sees 1 != 2 and is dropped.
    /// </summary>
    private int _frameGeneration;

    /// <summary>The one source for the exchange-frame explanation — the control's ToolTip binds here.</summary>
    public string ExchangeFrameTooltip => HasFrameDocument
        ? L("Bcf_FrameTip")
        : L("Bcf_FrameNoDocument");

    [ObservableProperty]
    private bool _snapCamera;

    [ObservableProperty]
    private string _editionLabel = string.Empty;

    [ObservableProperty]
    private string _statusLabel = string.Empty;

    [ObservableProperty]
    private string _versionLabel = string.Empty;

    /// <summary>Project name plus version — the project pill in the panel header.</summary>
    [ObservableProperty]
    private string _subtitleLabel = string.Empty;

    [ObservableProperty]
    private string _projectName = string.Empty;

    /// <summary>
    /// These three flags are re-announced in OnActiveAnchorChanged.
    /// </summary>
    public bool IsGeneralAnchor => ActiveAnchor == AnchorGeneral;
    public bool IsAppearanceAnchor => ActiveAnchor == AnchorAppearance;
    public bool IsLicenseAnchor => ActiveAnchor == AnchorLicense;

    /// <summary>The portal URL, for the Account-card action.</summary>
    public string PortalUrl => _license.PortalUrl;

    public SettingsViewModel(
        ProductionPreferences prefs,
        ILicenseInfoProvider license,
        IRevitViewpointService revit)
    {
        _prefs = prefs;
        _license = license;
        _revit = revit;

        // The language list is copied once here and not refreshed afterwards.
        foreach (var l in LocalizationService.AvailableLanguages)
            Languages.Add(l);

        // Backing fields are assigned directly so the generated change handlers do not run and
        // write the same values back to preferences during construction.
        _syncOnLoad = _prefs.SyncOnLoad;
        _confirmDelete = _prefs.ConfirmDelete;
        _snapCamera = _prefs.SnapCamera;

        var theme = ThemeManager.CurrentTheme;
        _isDark = theme == ThemeMode.Dark;
        _isLight = theme == ThemeMode.Light;
        // ThemeManager is static, so this subscription keeps the instance reachable until
        // DetachLocalization removes it.
        ThemeManager.ThemeChanged += OnThemeChanged;

        // This sets SelectedDensity and SelectedLanguage, and their handlers return early when the
        // value already matches the stored density or current language.
        RebuildLocalizedContent();
    }

    // ── Commands ────────────────────────────────────────────────────────────────

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void GoTo(string? anchor)
    {
        // Null or empty anchors are ignored, so neither the anchor nor the event changes.
        if (string.IsNullOrEmpty(anchor))
            return;

        ActiveAnchor = anchor;
        AnchorRequested?.Invoke(this, anchor);
    }

    [RelayCommand]
    private void SetTheme(string? mode)
    {
        // Any value other than "light", including null, selects dark.
        ThemeManager.SetTheme(mode == "light" ? ThemeMode.Light : ThemeMode.Dark);
        SyncThemeFlags();
    }

    [RelayCommand]
    private void ManageLicense()
    {
        try
        {
            // UseShellExecute hands the URL to the shell's default handler; a failure is only
            // logged.
            Process.Start(new ProcessStartInfo(_license.PortalUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Opening the licence portal failed");
        }
    }

    public async Task RefreshExchangeFrameAsync()
    {
        // The generation is captured before awaiting so the later comparison can detect a newer
        // refresh.
        var generation = ++_frameGeneration;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property changes raised
            // in ApplyFrame happen there.
            var frame = await _revit.ReadExchangeFrameAsync(CancellationToken.None)
                .ConfigureAwait(true);

            if (generation != _frameGeneration)
                return;

            ApplyFrame(frame);
        }
        catch (Exception ex)
        {
            // On failure the previous selection and HasFrameDocument stay as they were.
            Serilog.Log.Warning(ex, "Exchange frame refresh failed");
        }
    }

    /// <summary>Mirrors the document value without writing it back.</summary>
    private void ApplyFrame(ExchangeFrameKind? kind)
    {
        _applyingFrame = true;
        try
        {
            // A null kind means no document provides a frame, so the selection is cleared as well.
            HasFrameDocument = kind.HasValue;
            // If the kind matches none of the three options, FirstOrDefault yields null and
            // nothing is selected.
            SelectedExchangeFrame = kind.HasValue
            ? ExchangeFrameOptions.FirstOrDefault(o => o.Kind == kind.Value)
            : null;
        }
        finally
        {
            _applyingFrame = false;
        }
    }

    private async Task WriteExchangeFrameAsync(ExchangeFrameKind kind)
    {
        // The error is cleared before each write so an old message does not linger after a
        // success.
        FrameError = string.Empty;
        try
        {
            var ok = await _revit.WriteExchangeFrameAsync(kind, CancellationToken.None)
            .ConfigureAwait(true);

            // On failure the error is shown; the refresh below restores the persisted value.
            if (!ok)
                FrameError = L("Bcf_FrameWriteFailed");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Exchange frame write threw");
            FrameError = L("Bcf_FrameWriteFailed");
        }

        // The refresh runs after every write, whether it succeeded, failed or threw, so the
        // selection ends up showing what the document actually holds.
        await RefreshExchangeFrameAsync().ConfigureAwait(true);
    }

    // ── Change handlers ────────────────────────────────────────────────────────

    partial void OnActiveAnchorChanged(string value)
    {
        OnPropertyChanged(nameof(IsGeneralAnchor));
        OnPropertyChanged(nameof(IsAppearanceAnchor));
        OnPropertyChanged(nameof(IsLicenseAnchor));
    }

    partial void OnSelectedLanguageChanged(LanguageOption value)
    {
        // Re-selecting the language already in use does not re-apply it.
        if (value == null || value.Code == LocalizationService.GetCurrentCode())
            return;

        LocalizationService.Apply(value.Code);
    }

    partial void OnSelectedDensityChanged(DensityOption value)
    {
        // The equality check stops RebuildLocalizedContent from raising DensityChanged when it
        // re-selects the stored key.
        if (value == null || _prefs.Density == value.Key)
            return;

        _prefs.Density = value.Key;
        DensityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each toggle is written to preferences on every change, with no batching.
    /// </summary>
    partial void OnSyncOnLoadChanged(bool value) => _prefs.SyncOnLoad = value;

    partial void OnConfirmDeleteChanged(bool value) => _prefs.ConfirmDelete = value;

    partial void OnSnapCameraChanged(bool value) => _prefs.SnapCamera = value;

    partial void OnProjectNameChanged(string value) => RebuildSubtitle();

    partial void OnSelectedExchangeFrameChanged(ExchangeFrameOption? value)
    {
        // The write is fire-and-forget; WriteExchangeFrameAsync catches its own failures and
        // reports them through FrameError.
        if (_applyingFrame || value == null)
            return;

        _ = WriteExchangeFrameAsync(value.Kind);
    }

    /// <summary>
    /// The tooltip text depends on HasFrameDocument, so it is re-announced whenever that flag
    /// changes.
    /// </summary>
    partial void OnHasFrameDocumentChanged(bool value) =>
    OnPropertyChanged(nameof(ExchangeFrameTooltip));

    // ── Presentation ─────────────────────────────────────────────────────────────

    private void OnThemeChanged(object sender, EventArgs e) => SyncThemeFlags();

    private void SyncThemeFlags()
    {
        var theme = ThemeManager.CurrentTheme;
        IsDark = theme == ThemeMode.Dark;
        IsLight = theme == ThemeMode.Light;
    }

    protected override void RebuildLocalizedContent()
    {
        // New option objects are built on each call, so the selection must be reassigned. A stored
        // key of "compact" re-selects compact without an event. An unknown key such as "dense"
        // falls back to the first option, and the handler then writes "comfortable" and raises
        // DensityChanged.
        var current = _prefs.Density;
        DensityOptions.Clear();
        DensityOptions.Add(new DensityOption { Key = "comfortable", Label = L("ProdSet_DensityComfortable") });
        DensityOptions.Add(new DensityOption { Key = "compact", Label = L("ProdSet_DensityCompact") });

        SelectedDensity = DensityOptions.FirstOrDefault(d => d.Key == current)
        ?? DensityOptions[0];

        // If the current code is not in the list, the previous selection is kept.
        SelectedLanguage = Languages.FirstOrDefault(l => l.Code == LocalizationService.GetCurrentCode())
        ?? SelectedLanguage;

        // The option instances are fixed, so only their labels are told to refresh.
        foreach (var option in ExchangeFrameOptions)
            option.RaiseLabelChanged();

        OnPropertyChanged(nameof(ExchangeFrameTooltip));

        // The licence provider supplies resource keys, which are resolved through L.
        EditionLabel = L(_license.EditionLabelKey);
        StatusLabel = L(_license.StatusLabelKey);
        VersionLabel = "Lordador " + ProductionWindowViewModel.AppVersion;
        RebuildSubtitle();
    }

    /// <summary>
    /// Example: ProjectName "Tower A" with VersionLabel "Lordador 1.2" gives "Tower A · Lordador
    /// 1.2"; with an empty name it gives just "Lordador 1.2".
    /// </summary>
    private void RebuildSubtitle() =>
    SubtitleLabel = string.IsNullOrEmpty(ProjectName)
    ? VersionLabel
    : ProjectName + " · " + VersionLabel;

    /// <summary>
    /// The base detach runs first, then the theme subscription taken in the constructor is removed.
    /// </summary>
    public override void DetachLocalization()
    {
        base.DetachLocalization();
        ThemeManager.ThemeChanged -= OnThemeChanged;
    }
}
