using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;

namespace Production.UI.ViewModels;

/// <summary>
/// Shared shape of the in-tab section ViewModels: the busy flag gating each
/// command group, the error line every such tab shows, and the shared
/// date/format helpers. Commands stay on the derived type.
/// </summary>
public abstract class SectionViewModelBase : ObservableObject
{
    private bool _isBusy;
    private string? _errorText;

    protected SectionViewModelBase()
    {
        // A static event holds this instance until DetachLocalization runs, so every derived view
        // model must call it when discarded.
        LocalizationService.CultureChanged += OnCultureChanged;
    }

    /// <summary>True while any command in the type is in flight — disables them.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        protected set => SetProperty(ref _isBusy, value);
    }

    /// <summary>The user-visible failure line; null when the last load/plan succeeded.</summary>
    public string? ErrorText
    {
        get => _errorText;
        protected set => SetProperty(ref _errorText, value);
    }

    /// <summary>
    /// Sets <see cref="ErrorText"/> from a (possibly null) failure message plus any
    /// banner-worthy notes: a failure wins, otherwise the non-blank notes are
    /// joined with a space.
    /// </summary>
    protected void ApplyStatus(string? failure, params string?[] notes)
    {
        // A non-blank failure always wins over notes; with no failure and only blank or null
        // notes, ErrorText becomes an empty string, not null.
        ErrorText = string.IsNullOrWhiteSpace(failure)
            ? string.Join(" ", notes?.Where(n => !string.IsNullOrWhiteSpace(n)) ?? Enumerable.Empty<string?>())
            : failure;
    }

    /// <summary>
    /// An instant shown as the viewer reads a clock — local time, the shell's
    /// short-date/short-time form.
    /// </summary>
    protected static string Moment(DateTimeOffset instant) => instant.ToLocalTime().ToString("g");

    /// <summary>The localized string for <paramref name="key"/>.</summary>
    protected static string L(string key) => Localizer.Instance[key];

    /// <summary>A localized string <paramref name="key"/> formatted with the given arguments.</summary>
    protected static string LF(string key, params object[] args)
    {
        string f = Localizer.Instance[key];
        // A malformed or mismatched format string returns the unformatted text, so a bad
        // translation never breaks a command.
        try { return string.Format(f, args); }
        catch (FormatException) { return f; }
    }

    /// <summary>Rebuilds the localized display text when the shell language changes.</summary>
    protected virtual void RebuildLocalizedContent() { }

    private void OnCultureChanged(object? sender, EventArgs e) => RebuildLocalizedContent();

    /// <summary>Unsubscribes from the shell culture signal.</summary>
    public virtual void DetachLocalization()
    {
        // Derived types that override this should call the base, or the culture subscription stays
        // live.
        LocalizationService.CultureChanged -= OnCultureChanged;
    }
}
