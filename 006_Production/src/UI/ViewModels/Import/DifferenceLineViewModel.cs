using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;
using Production.Services;
using Production.Services.Data.Bcfzip;

namespace Production.UI.ViewModels.Import;

/// <summary>One difference as the review window draws it.</summary>
internal sealed partial class DifferenceLineViewModel : ObservableObject
{
    private readonly Func<string, string> _localize;
    private readonly Action _ticksChanged;

    [ObservableProperty] private bool _isTicked;

    /// <summary>Whether the line may be ticked in its current state.</summary>
    [ObservableProperty] private bool _canTick;

    [ObservableProperty] private DifferenceLineState _state;

    [ObservableProperty] private string _stateText = "";

    public DifferenceLineViewModel(
        HeaderDifference difference, Func<string, string> localize, DateTimeOffset now,
        Action ticksChanged)
    {
        Difference = difference ?? throw new ArgumentNullException(nameof(difference));
        _localize = localize ?? throw new ArgumentNullException(nameof(localize));
        _ticksChanged = ticksChanged ?? throw new ArgumentNullException(nameof(ticksChanged));

        Text = DifferenceReviewRules.Sentence(difference).Format(localize);
        var provenance = DifferenceReviewRules.Provenance(difference, now, TimeZoneInfo.Local);
        Provenance = provenance is null ? "" : provenance.Format(localize);
        HasProvenance = Provenance.Length > 0;

        // _isTicked starts false, so setting it false here raises no change and does not call the
        // tick callback during construction.
        Show(DifferenceLineState.Pending);
    }

    /// <summary>The difference this line is about.</summary>
    public HeaderDifference Difference { get; }

    /// <summary>The sentence, rendered once.</summary>
    public string Text { get; }

    /// <summary>When and by whom it was edited, if known.</summary>
    public string Provenance { get; }

    public bool HasProvenance { get; }

    /// <summary>
    /// Puts a state on the line: what happened and whether it may still be ticked.
    /// </summary>
    public void Show(DifferenceLineState state)
    {
        State = state;
        // Any new state clears the tick. If the line was ticked, this calls the tick callback, so
        // the Apply state is refreshed.
        IsTicked = false;
        // The rules decide tickability from the difference and its state together. An applied line
        // may therefore be locked out.
        CanTick = DifferenceReviewRules.MayTick(Difference, state);

        // An info-only key takes precedence over the state's own key. With neither key, the state
        // text stays empty.
        var key = DifferenceReviewRules.InfoOnlyKey(Difference) ?? DifferenceReviewRules.StateKey(state);
        StateText = key is null ? "" : _localize(key);
    }

    /// <summary>
    /// Fires on every real change of IsTicked, whether from the user or from Show.
    /// </summary>
    partial void OnIsTickedChanged(bool value) => _ticksChanged();
}
