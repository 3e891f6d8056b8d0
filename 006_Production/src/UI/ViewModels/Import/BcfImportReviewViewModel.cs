using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using Lordador.UI.Helpers;
using Production.Services.Data;
using Production.Services.Cloud;
using Production.Services.Data.Bcfzip;
using Serilog;

namespace Production.UI.ViewModels.Import;

/// <summary>The header-difference report shown after a BCF import.</summary>
/// <remarks>
/// The ticked lines are patched off the UI thread, one group at a time; each result is
/// shown back on the UI thread. While applying, the window can be neither closed nor
/// applied again.
/// </remarks>
internal sealed partial class BcfImportReviewViewModel : ObservableObject
{
    private readonly IBcfImportSink _sink;
    /// <summary>Patches are being written; the window may not close meanwhile.</summary>
    private bool _applying;
    /// <summary>
    /// Captured when the view model is built, so it must be built on the UI thread. Every UiResume
    /// below returns to this dispatcher.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    public BcfImportReviewViewModel(
        IReadOnlyList<HeaderDifference> differences, IBcfImportSink sink, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(differences);
        ArgumentNullException.ThrowIfNull(clock);
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));

        // Rendered once, here.
        var now = clock.Now;
        var lines = new List<DifferenceLineViewModel>(differences.Count);
        foreach (var difference in differences)
            lines.Add(new(difference, L, now, ShowApply));
        Lines = lines;

        // Sets the initial enabled state of both commands once all lines exist.
        ShowApply();
    }

    public IReadOnlyList<DifferenceLineViewModel> Lines { get; }

    public event EventHandler? CloseRequested;


    [RelayCommand(CanExecute = nameof(CanApply))]
    private Task Apply() => ApplyAsync();

    /// <summary>Left to the rules, given the ticked count and whether an apply is running.</summary>
    private bool CanApply() => DifferenceReviewRules.MayApply(
        Lines.Count(l => l.IsTicked), _applying);

    [RelayCommand(CanExecute = nameof(CanClose))]
    private void Close()
    {
        if (TryClose()) CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Never while patches are being written.</summary>
    private bool CanClose() => !_applying;

    /// <summary>Whether the window may close now.</summary>
    public bool TryClose() => !_applying;

    private void ShowApply()
    {
        ApplyCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
    }

    private async Task ApplyAsync()
    {
        // Guards against the command being run again before the button has been disabled.
        if (_applying) return;
        _applying = true;
        ShowApply();

        try
        {
            // Lines that may no longer be ticked are dropped even if still ticked.
            var ticked = Lines.Where(l => l.IsTicked && l.CanTick).ToList();
            // Returning here still runs the finally block, which clears _applying.
            if (ticked.Count == 0) return;

            foreach (var group in DifferenceReviewRules.PatchGroups(ticked.Select(l => l.Difference)))
            {
                try
                {
                    // The group's lines are picked before any await, from the ticked snapshot.
                    var members = ticked.Where(l => group.Contains(l.Difference)).ToList();
                    // Failed is the default, so an exception thrown before the result arrives
                    // leaves the group shown as failed.
                    var state = DifferenceLineState.Failed;
                    try
                    {
                        // Topic and token come from the group's first member. An empty group
                        // throws here and is caught as Failed.
                        var topicId = group[0].TopicId;
                        var token = group[0].UpdatedAtToken;
                        var patch = ImportWriteBodies.HeaderPatch(group);
                        // ConfigureAwait(false) can resume on a pool thread, which is why the
                        // lines are touched only after UiResume.
                        var result = await Task.Run(() => Patch(topicId, token, patch)).ConfigureAwait(false);
                        state = DifferenceReviewRules.After(result);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "BCF import review: a group of differences could not be applied");
                    }

                    // The lines are updated back on the UI thread.
                    await new UiResume(_ui);
                    // Show also clears the tick, so a line that was handled is not sent again by a
                    // later Apply.
                    foreach (var line in members) line.Show(state);
                    if (state == DifferenceLineState.Applied)
                    {
                        // The other lines of the same topic are refreshed.
                        var topicId = group[0].TopicId;
                        foreach (var line in Lines)
                        {
                            // Members were already shown above; only the topic's other lines get
                            // the sibling rule.
                            if (line.Difference.TopicId != topicId || members.Contains(line)) continue;
                            line.Show(DifferenceReviewRules.AfterSiblingApplied(line.Difference, line.State));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "BCF import review: a group of differences could not be shown");
                    // Returns to the UI thread so the next group and the finally block do not run
                    // on a pool thread.
                    await new UiResume(_ui);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "BCF import review: applying the ticked lines failed");
        }
        finally
        {
            // _applying and the command notifications must change on the UI thread, whatever path
            // got here.
            await new UiResume(_ui);
            _applying = false;
            ShowApply();
        }
    }

    /// <summary>
    /// Never cancelled. Closing is blocked while applying, so nothing needs to stop a running
    /// patch.
    /// </summary>
    private Task<DataResult<Models.BcfTopic>> Patch(Guid topicId, string token, JObject patch)
        => _sink.PatchTopicAsync(topicId, token, patch, CancellationToken.None);

    private static string L(string key) => Localizer.Instance[key];
}
