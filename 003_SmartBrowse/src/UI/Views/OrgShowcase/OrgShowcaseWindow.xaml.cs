/*
 * Runs a fixed-size carousel popup in which the view-model owns the current shot and the advance
 * logic, while the window supplies timing, pause state and the crossfade. A background dispatcher
 * timer passes the real elapsed stopwatch time to the view-model on each tick. When the view-model
 * reports a new CurrentShot, the window loads the bitmap through a per-window cache and swaps two
 * stacked layers. Theme and culture notifications are queued onto the dispatcher as refresh calls.
 * The timer, view-model and static-service subscriptions made in the constructor are removed in
 * OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SmartBrowse.UI.ViewModels.OrgShowcase;
using Lordador.UI.Helpers;
using Lordador.UI.Windows;
using Serilog;

namespace SmartBrowse.UI.Views.OrgShowcase
{
    /// <summary>
    /// The organisation-library showcase: a fixed-size carousel popup. Auto-advances on a
    /// delta-time stopwatch timer; hovering the stage or the chapter list pauses it. Escape
    /// or the close button closes it. A <see cref="SignInRequested"/> event is raised when the
    /// view-model's sign-in action is invoked; the owner is the one to act on it.
    /// </summary>
    public partial class OrgShowcaseWindow : ChromedWindowBase
    {
        /// <summary>
        /// Both halves of the crossfade share this duration, so the incoming and outgoing layers
        /// finish together.
        /// </summary>
        private static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(600);

        private readonly OrgShowcaseViewModel _vm;

        // Drives the idle loop: ~50 ms ticks, deltatime-based (no fixed-FPS assumption).
        private readonly DispatcherTimer _timer = new(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        /// <summary>
        /// Restarted on every tick, so each reading is the gap since the previous tick. A tick
        /// delayed to 120 ms therefore passes 120 ms, not the nominal 50.
        /// </summary>
        private readonly Stopwatch _clock = new();

        // Decode each illustration once; a PNG reused across shots is served from cache.
        private readonly Dictionary<string, BitmapImage> _images = new();

        /// <summary>
        /// True while LayerA is the front layer. ShowShot puts the new image on the other layer and
        /// then flips this flag.
        /// </summary>
        private bool _frontIsA = true;
        /// <summary>
        /// Makes the very first ShowShot snap without fading, since there is no earlier image to
        /// fade from.
        /// </summary>
        private bool _firstShot = true;

        public OrgShowcaseWindow(OrgShowcaseViewModel viewModel)
            : base(minWidth: 1080, minHeight: 660, minHeaderWidth: 1080, minHeaderHeight: 660)
        {
            InitializeComponent();
            ResizeMode = ResizeMode.NoResize;
            _vm = viewModel;
            DataContext = _vm;
            // The system client-area animation setting decides the view-model's AutoAdvance flag.
            _vm.AutoAdvance = SystemParameters.ClientAreaAnimation;
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.SignInRequested += OnSignInRequested;
            ThemeManager.ThemeChanged += OnThemeChanged;
            LocalizationService.CultureChanged += OnCultureChanged;
            _timer.Tick += OnTimerTick;

            // The first shot is shown unanimated once the named layers exist. The clock restarts
            // just before the timer starts, so the first delta excludes construction and layout
            // time.
            Loaded += (_, _) =>
            {
                ShowShot(_vm.CurrentShot, animate: false);
                _clock.Restart();
                _timer.Start();
            };
        }

        /// <summary>Raised when the view-model's "Sign in" action is invoked.</summary>
        public event EventHandler? SignInRequested;

        internal OrgShowcaseViewModel ViewModel => _vm;

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Handling Escape in the preview (tunnelling) phase closes the window before a child
            // control can consume the key. Other keys go on to the base.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Unhooking the static ThemeManager and LocalizationService events matters most, because
        /// those publishers would otherwise keep referencing this window. A cleanup failure is
        /// logged and base.OnClosed still runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                _timer.Stop();
                _timer.Tick -= OnTimerTick;
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.SignInRequested -= OnSignInRequested;
                ThemeManager.ThemeChanged -= OnThemeChanged;
                LocalizationService.CultureChanged -= OnCultureChanged;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Organisation showcase cleanup failed");
            }

            base.OnClosed(e);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Pause_MouseChanged(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // Both regions are rechecked on every enter or leave. Moving straight from the
                // stage into the chapter list therefore keeps the carousel paused.
                _vm.Paused = Stage.IsMouseOver || ChapterList.IsMouseOver;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Organisation showcase pause toggle failed");
            }
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            try
            {
                // Reading and then restarting gives the view-model the time since the previous
                // tick.
                var delta = _clock.Elapsed;
                _clock.Restart();
                _vm.Tick(delta);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Organisation showcase carousel tick failed");
            }
        }

        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Before Loaded, shot changes are ignored here because the Loaded handler shows
            // whatever shot is current at that point.
            if (e.PropertyName == nameof(OrgShowcaseViewModel.CurrentShot) && IsLoaded)
            {
                // Shot changes fade only when system animation is on; otherwise they swap
                // instantly.
                ShowShot(_vm.CurrentShot, SystemParameters.ClientAreaAnimation);
            }
        }

        /// <summary>
        /// BeginInvoke runs the refresh on this window's dispatcher, whichever thread raises the
        /// static event.
        /// </summary>
        private void OnThemeChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
        {
            try { _vm.RefreshTheme(); }
            catch (Exception ex) { Log.Warning(ex, "Organisation showcase theme refresh failed"); }
        });

        private void OnCultureChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
        {
            try { _vm.RefreshTexts(); }
            catch (Exception ex) { Log.Warning(ex, "Organisation showcase text refresh failed"); }
        });

        private void OnSignInRequested(object? sender, EventArgs e)
        {
            try
            {
                // The request is re-raised with this window as sender, so the owner performs
                // sign-in. An exception from the owner's handler is logged as an error and not
                // propagated.
                SignInRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Organisation showcase sign-in flow failed");
            }
        }

        // Crossfade the two overlaid image layers to the target illustration. The opacities
        // live in the view (UI state), not the view-model.
        private void ShowShot(string uri, bool animate)
        {
            try
            {
                var bitmap = Load(uri);
                if (bitmap == null) return;

                var brush = new ImageBrush(bitmap)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Center
                };

                // Example: with _frontIsA true, LayerB gets the brush and becomes the front layer,
                // LayerA fades out, and the flag becomes false.
                var incoming = _frontIsA ? LayerB : LayerA;
                var outgoing = _frontIsA ? LayerA : LayerB;
                incoming.Background = brush;
                _frontIsA = !_frontIsA;

                if (!animate || _firstShot)
                {
                    _firstShot = false;
                    // Clearing with null removes any running opacity animation; otherwise an
                    // unfinished fade would override the local values set below.
                    incoming.BeginAnimation(UIElement.OpacityProperty, null);
                    outgoing.BeginAnimation(UIElement.OpacityProperty, null);
                    incoming.Opacity = 1.0;
                    outgoing.Opacity = 0.0;
                    return;
                }

                incoming.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0.0, 1.0, Fade));
                // The fade starts from the current opacity, so a shot change in the middle of a
                // crossfade does not jump back to full opacity.
                outgoing.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(outgoing.Opacity, 0.0, Fade));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Organisation showcase illustration {Uri} could not be shown", uri);
            }
        }

        private BitmapImage? Load(string uri)
        {
            // Failed loads are not cached, so a bad URI is retried and logged again on each
            // request.
            if (_images.TryGetValue(uri, out var cached)) return cached;
            try
            {
                var bm = new BitmapImage();
                bm.BeginInit();
                bm.UriSource = new Uri(uri, UriKind.Absolute);
                // OnLoad decodes the whole image during EndInit. Freeze makes the bitmap immutable
                // so that every brush reusing this cache entry can share it.
                bm.CacheOption = BitmapCacheOption.OnLoad;
                bm.EndInit();
                bm.Freeze();
                _images[uri] = bm;
                return bm;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Organisation showcase illustration {Uri} failed to load", uri);
                return null;
            }
        }
    }
}
