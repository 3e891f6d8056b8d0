using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// Back/forward state for the site-photo viewer — one instance per open viewer.
    /// </summary>
    /// <remarks>
    /// <see cref="Start"/> renders the grid tile's cached image instantly, then a background
    /// fetch (debounced while navigating) swaps in the full original. The current
    /// <see cref="CancellationTokenSource"/> is compared on the UI thread so a stale load
    /// never overwrites a newer one.
    /// </remarks>
    public sealed class SitePhotoViewerViewModel : ViewModelBase
    {
        private readonly IReadOnlyList<SitePhotoViewModel> _photos;

        public SitePhotoViewerViewModel(IReadOnlyList<SitePhotoViewModel> photos, int startIndex,
            Func<SitePhotoViewModel, CancellationToken, Task<ImageSource>> loadOriginal)
        {
            _photos = photos ?? new List<SitePhotoViewModel>();
            _loadOriginal = loadOriginal;
            // The start index is clamped into range. For example, 7 with 5 photos becomes 4, and
            // −1 becomes 0.
            _index = _photos.Count == 0 ? 0 : Math.Max(0, Math.Min(startIndex, _photos.Count - 1));

            PreviousCommand = new RelayCommand(() => Move(-1), () => CanPrevious);
            NextCommand = new RelayCommand(() => Move(+1), () => CanNext);
        }

        private const int DebounceMs = 150;

        private readonly Func<SitePhotoViewModel, CancellationToken, Task<ImageSource>> _loadOriginal;
        private int _index;
        private CancellationTokenSource _loadCts;

        public ICommand PreviousCommand { get; }
        public ICommand NextCommand { get; }

        private ImageSource _currentImage;
        public ImageSource CurrentImage
        {
            get => _currentImage;
            private set => Set(ref _currentImage, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            private set => Set(ref _isLoading, value);
        }

        private bool _isUnavailable;
        public bool IsUnavailable
        {
            get => _isUnavailable;
            private set => Set(ref _isUnavailable, value);
        }

        public bool CanPrevious => _index > 0;
        public bool CanNext => _index < _photos.Count - 1;

        public string PositionText => _photos.Count == 0 ? string.Empty
            : string.Format(LocalizationService.GetString("Site_Viewer_Position"), _index + 1, _photos.Count);

        /// <summary>Loads the viewer's first photo.</summary>
        public void Start() { LoadCurrent(debounce: false); }

        /// <summary>Cancels any in-flight load — call from the hosting window's Closed handler.</summary>
        public void Stop()
        {
            // Clearing _loadCts makes any pending UI continuation fail its reference check.
            var cts = _loadCts;
            _loadCts = null;
            try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        }

        private void Move(int delta)
        {
            var next = _index + delta;
            if (next < 0 || next >= _photos.Count) return;

            _index = next;
            OnPropertyChanged(nameof(PositionText));
            OnPropertyChanged(nameof(CanPrevious));
            OnPropertyChanged(nameof(CanNext));
            // Makes WPF re-query the CanExecute state of the back and forward buttons right away.
            CommandManager.InvalidateRequerySuggested();
            LoadCurrent(debounce: true);
        }

        /// <summary>
        /// async void is used because Start and Move fire and forget. The outer catch keeps any
        /// exception from reaching the dispatcher.
        /// </summary>
        private async void LoadCurrent(bool debounce)
        {
            try
            {
                // The new source is installed before the old one is cancelled. That way the old
                // load's UI check already sees a different _loadCts.
                var prevCts = _loadCts;
                var cts = new CancellationTokenSource();
                _loadCts = cts;
                try { prevCts?.Cancel(); } catch (ObjectDisposedException) { }

                // An empty list shows "unavailable" at once instead of a spinner.
                if (_photos.Count == 0)
                {
                    IsUnavailable = true;
                    return;
                }

                var photo = _photos[_index];

                // Instant paint from whatever the grid already cached for this photo.
                CurrentImage = photo.Image;
                IsUnavailable = false;
                // The grid image, which may be null, stays visible while the original loads.
                IsLoading = true;

                var token = cts.Token;
                ImageSource original = null;
                try
                {
                    // With a 150 ms delay, quick repeated presses cancel earlier loads before they
                    // reach the download. Only the last photo landed on is fetched.
                    if (debounce) await Task.Delay(DebounceMs, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();

                    // ConfigureAwait(false) leaves this method on a pool thread, so all observable
                    // state below changes through OnUi.
                    if (_loadOriginal != null) original = await _loadOriginal(photo, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { LogService.Warning("SitePhotoViewer: original load failed: {Message}", ex.Message); }

                // A load cancelled mid-download skips dispatching entirely.
                if (token.IsCancellationRequested) return;

                // Back on the UI thread, only the latest load may update observable state.
                OnUi(() =>
                {
                    // Checked again on the UI thread, because a newer load or Stop may have run
                    // after this load finished.
                    if (!ReferenceEquals(_loadCts, cts) || token.IsCancellationRequested) return;
                    IsLoading = false;
                    // A failed original keeps the grid image. The viewer shows "unavailable" only
                    // when there is nothing to show.
                    if (original != null) CurrentImage = original;
                    else if (CurrentImage == null) IsUnavailable = true;
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "SitePhotoViewerViewModel.LoadCurrent failed");
            }
        }

        /// <summary>Dispatches to the WPF thread; logs-and-swallows exceptions inside
        /// <paramref name="action"/> so one bad continuation can't break the cascade.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnUi(System.Action action)
        {
            RevitContextService.WpfDispatch.BeginInvoke(new System.Action(() =>
            {
                try { action(); }
                catch (Exception ex) { LogService.Error(ex, "SitePhotoViewerViewModel UI continuation failed"); }
            }));
        }
    }
}
