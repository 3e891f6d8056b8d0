namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Paced, page-bounded render of a card grid. Cards are appended to the target collection in small
/// batches, each batch scheduled one <see cref="_postBackground"/> call after the previous one
/// completes — so every batch's decode work runs at Background priority and user input
/// (dispatched at Input) is never displaced by a long synchronous run of thumbnail decodes (Revit
/// halts outright on a message gap). The grid shows a page at a time; more pages
/// load on demand via <see cref="ShowMore"/>.
/// </summary>
public sealed class CardRenderPipeline<T> where T : class
{
    private readonly IList<T> _target;
    private readonly Action<Action> _postBackground;
    private readonly Action<IReadOnlyList<T>, Func<bool>>? _onAppended;
    private readonly int _batch;
    private readonly int _page;

    private int _generation;
    private int _appended;      // items in the target, in source order
    private int _visibleTarget; // count the consumer wants on screen
    private int _scheduledUpTo; // items already notified via _onAppended
    private bool _draining;
    private IReadOnlyList<T> _source = Array.Empty<T>();

    public CardRenderPipeline(IList<T> target, Action<Action> postBackground,
        Action<IReadOnlyList<T>, Func<bool>>? onAppended, int batchSize = 30, int pageSize = 60)
    {
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _postBackground = postBackground ?? throw new ArgumentNullException(nameof(postBackground));
        _onAppended = onAppended;
        _batch = Math.Max(1, batchSize);
        // The page is never smaller than a batch, so the first visible page always holds at least
        // one full batch.
        _page = Math.Max(_batch, pageSize);
        _visibleTarget = _page;
    }

    /// <summary>Raised on the dispatcher after window state changes (total, rendered, HasMore) so
    /// the UI can refresh toolbar counters and the show-more control.</summary>
    public event Action? StateChanged;

    public int Total => _source.Count;
    public int Rendered => _appended;
    public bool HasMore => _source.Count > _visibleTarget;
    public int Remaining => _source.Count - Math.Min(_visibleTarget, _source.Count);
    public int NextPageCount => Math.Min(_page, Remaining);

    /// <summary>Replace the whole render: clears the grid, shows the first page, re-arms the chain.</summary>
    public void Reset(IReadOnlyList<T>? items)
    {
        // Bumping the generation makes any batch already posted from the old chain return without
        // touching the target.
        _generation++;
        _target.Clear();
        _source = items ?? Array.Empty<T>();
        _appended = 0;
        _visibleTarget = _page;
        _scheduledUpTo = 0;
        _draining = true;
        StateChanged?.Invoke();
        StartChain();
    }

    /// <summary>Make the next page visible and render it.</summary>
    public void ShowMore()
    {
        // Nothing hidden remains, so the window is not grown past the source.
        if (_visibleTarget >= _source.Count) return;
        _visibleTarget += _page;
        StateChanged?.Invoke();
        // A running chain reads _visibleTarget on each batch and picks up the wider window by
        // itself; starting a second one would append twice.
        if (!_draining) StartChain();
    }

    /// <summary>A fresher fetch arrived (progressive pages, server data). A list at least as long
    /// as what was rendered keeps rendering where the chain is; a shorter one restarts it. New
    /// tail items join the visible window only while it still shows everything already rendered.</summary>
    public void Extend(IReadOnlyList<T>? items)
    {
        items ??= Array.Empty<T>();
        if (items.Count < _appended)
        {
            // No longer a superset of what was rendered — restart cleanly.
            Reset(items);
            return;
        }
        _source = items;
        // Grows the window only when everything visible is already rendered, so new tail items
        // appear without the user asking; otherwise they wait behind show-more.
        if (_visibleTarget <= _appended && _visibleTarget < _source.Count)
            _visibleTarget += _page;
        StateChanged?.Invoke();
        if (!_draining) StartChain();
    }

    /// <summary>Stop rendering without clearing the grid (chrome switched away).</summary>
    public void Cancel()
    {
        _generation++;
        _draining = false;
    }

    private void StartChain()
    {
        _draining = true;
        // The first batch runs inline so the grid shows cards at once; later batches go through
        // the background post.
        Step(_generation, inline: true);
    }

    private void Step(int generation, bool inline)
    {
        void Work()
        {
            // A batch posted before a Reset or Cancel must not append into the new render.
            if (generation != _generation) return;
            var limit = Math.Min(_visibleTarget, _source.Count);
            var end = Math.Min(_appended + _batch, limit);
            for (var i = _appended; i < end; i++) _target.Add(_source[i]);
            _appended = end;
            if (end >= limit) Finish(generation);
            else Step(generation, inline: false);
        }
        if (inline) Work();
        else _postBackground(Work);
    }

    private void Finish(int generation)
    {
        if (generation != _generation) return;
        _draining = false;
        StateChanged?.Invoke();
        var start = _scheduledUpTo;
        // Each item is handed to the callback once: _scheduledUpTo keeps earlier items from being
        // notified again after a ShowMore or Extend.
        if (start >= _appended || _onAppended == null) return;
        var newItems = new List<T>(_appended - start);
        for (var i = start; i < _appended; i++) newItems.Add(_source[i]);
        _scheduledUpTo = _appended;
        // The callback gets a staleness check so long follow-up work can stop once a newer render
        // begins.
        _onAppended(newItems, () => generation != _generation);
    }
}
