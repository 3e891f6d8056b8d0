/*
 * Shows a fixed-size screenshot carousel whose timing, pause state and current shot live in the
 * ViewModel, while the window only drives and paints it. A 50 ms background timer passes the
 * measured time since the last tick to the ViewModel's Tick, and each CurrentShot change comes
 * back through PropertyChanged to ShowShot, which crossfades between two layers. Bitmaps are
 * cached per URI for the window's life. The timer, the ViewModel handlers and the theme and
 * culture handlers are all removed in OnClosed, and a sign-in request from the ViewModel is passed
 * on to the host through SignInStarting and SignedIn.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Lordador.UI.Helpers;
using Lordador.UI.Windows;
using Production.Services.Auth;
using Serilog;
using Production.UI.ViewModels.Showcase;

namespace Production.UI.Views.Showcase;

/// <summary>What is new in Production, shown as a screenshot carousel.</summary>
public partial class ShowcaseWindow : ChromedWindowBase
{
    /// <summary>
    /// Both layers fade over this one duration, so the incoming shot reaches full opacity just as
    /// the outgoing one reaches zero.
    /// </summary>
    private static readonly Duration Fade = new(System.TimeSpan.FromMilliseconds(600));

    private readonly ShowcaseViewModel _vm;
    /// <summary>
    /// Background priority lets input and rendering run first; the interval only sets how often the
    /// carousel is stepped, since the real time passed is measured by _clock.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Background) { Interval = System.TimeSpan.FromMilliseconds(50) };
    private readonly Stopwatch _clock = new();

    /// <summary>
    /// Never cleared, so each screenshot that loads is decoded once; a failed load is not stored
    /// and is tried again next time.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _images = new();

    /// <summary>
    /// Starts true, so the first shot is painted on LayerB; every paint flips it, so the next shot
    /// goes onto the other layer.
    /// </summary>
    private bool _frontIsA = true;
    /// <summary>
    /// Makes the very first paint snap into place even if it is asked to fade.
    /// </summary>
    private bool _firstShot = true;

    private void OnSignInRequested(object? sender, System.EventArgs e)
    {
        try
        {
            // Raised before the flow opens so the host can forget earlier session changes;
            // SignedIn follows only when ShowSignIn returns true, and any exception is logged
            // instead of escaping the event.
            SignInStarting?.Invoke(this, System.EventArgs.Empty);
            if (ProductionInteractiveAuth.ShowSignIn(this))
                SignedIn?.Invoke(this, System.EventArgs.Empty);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Showcase sign-in flow failed");
        }
    }

    /// <summary>The host updates the open window through this.</summary>
    internal ShowcaseViewModel ViewModel => _vm;

    /// <summary>Raised before the sign-in flow opens.</summary>
    public event System.EventHandler? SignInStarting;
    /// <summary>Raised when the sign-in flow completed successfully.</summary>
    public event System.EventHandler? SignedIn;

    public ShowcaseWindow(ShowcaseViewModel viewModel) : base(1080, 660, 1080, 660)
    {
        InitializeComponent();
        ResizeMode = ResizeMode.NoResize;

        _vm = viewModel;
        DataContext = _vm;
        // The system's animation preference decides whether the carousel advances on its own.
        _vm.AutoAdvance = SystemParameters.ClientAreaAnimation;
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.SignInRequested += OnSignInRequested;

        ThemeManager.ThemeChanged += OnThemeChanged;
        LocalizationService.CultureChanged += OnCultureChanged;
        _timer.Tick += OnTimerTick;
        // Painting and timing wait for Loaded, and a CurrentShot change before then is ignored, so
        // the first shot is painted here without a fade and the clock starts from zero.
        Loaded += (_, _) =>
        {
            ShowShot(_vm.CurrentShot, _vm.ShotIsUniform, animate: false);
            _clock.Restart();
            _timer.Start();
        };
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Handled before the base class sees it, so no other key handling acts on the Esc that
        // closes the window.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Cleanup sits in a try so that a failure here still lets base.OnClosed run.
        try
        {
            _timer.Stop();
            _timer.Tick -= OnTimerTick;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.SignInRequested -= OnSignInRequested;
            ThemeManager.ThemeChanged -= OnThemeChanged;
            LocalizationService.CultureChanged -= OnCultureChanged;
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Showcase window cleanup failed");
        }
        base.OnClosed(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Hovering the stage or the list holds the carousel still.</summary>
    private void Pause_MouseChanged(object sender, MouseEventArgs e)
    {
        try
        {
            // Recomputed from both areas on every enter and leave, so moving straight from the
            // stage onto the list keeps the carousel paused.
            _vm.Paused = Stage.IsMouseOver || ChapterList.IsMouseOver;
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Showcase pause toggle failed");
        }
    }

    // -- driving -------------------------------------------------------

    private void OnTimerTick(object? sender, System.EventArgs e)
    {
        try
        {
            var elapsed = _clock.Elapsed;
            // Restarting right after the read makes the next tick measure from here; a tick that
            // arrives at 120 ms passes 120 ms to Tick, not 50.
            _clock.Restart();
            _vm.Tick(elapsed);
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Showcase carousel tick failed");
        }
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ShowcaseViewModel.CurrentShot) || !IsLoaded) return;
        // The deck's own flag says whether this composition fits the stage uniformly.
        ShowShot(_vm.CurrentShot, _vm.ShotIsUniform,
                 SystemParameters.ClientAreaAnimation);
    }

    private void OnThemeChanged(object? sender, System.EventArgs e)
    {
        // Queued on the window's dispatcher rather than run inline, so the refresh runs on this
        // window's thread after the raising code has returned.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            try { _vm.RefreshTheme(); }
            catch (System.Exception ex) { Log.Warning(ex, "Showcase theme refresh failed"); }
        }));
    }

    private void OnCultureChanged(object? sender, System.EventArgs e)
    {
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            try { _vm.RefreshTexts(); }
            catch (System.Exception ex) { Log.Warning(ex, "Showcase text refresh failed"); }
        }));
    }

    /// <summary>Paints a frame, crossfading between the two screenshot layers.</summary>
    private void ShowShot(string uri, bool uniform, bool animate)
    {
        try
        {
            var bitmap = Load(uri);
            // With no bitmap the layers and _frontIsA stay as they are, and the current shot
            // remains on screen.
            if (bitmap is null) return;
            // A uniform shot is shown whole and centred; any other shot fills the stage and is
            // cropped from the top-left.
            var brush = new ImageBrush(bitmap)
            {
                Stretch = uniform ? Stretch.Uniform : Stretch.UniformToFill,
                AlignmentX = uniform ? AlignmentX.Center : AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
            };

            var front = _frontIsA ? LayerB : LayerA;
            var back = _frontIsA ? LayerA : LayerB;
            front.Background = brush;
            _frontIsA = !_frontIsA;

            // Running animations are removed first, because an active animation's value would
            // override the opacities set directly below.
            if (!animate || _firstShot)
            {
                _firstShot = false;
                front.BeginAnimation(OpacityProperty, null);
                back.BeginAnimation(OpacityProperty, null);
                front.Opacity = 1;
                back.Opacity = 0;
                return;
            }

            front.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Fade));
            // The outgoing layer fades from its present opacity, so a shot change that arrives
            // mid-fade carries on from there instead of jumping.
            back.BeginAnimation(OpacityProperty, new DoubleAnimation(back.Opacity, 0, Fade));
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Showcase screenshot {Uri} could not be shown", uri);
        }
    }

    /// <summary>
    /// Loaded once per URI and kept, so the carousel never flashes a blank
    /// frame on the way round.
    /// </summary>
    private BitmapImage? Load(string uri)
    {
        if (_images.TryGetValue(uri, out var cached)) return cached;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new System.Uri(uri, System.UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, and Freeze makes the bitmap read-only
            // so the cached copy can be reused by every brush.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            _images[uri] = bitmap;
            return bitmap;
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Showcase screenshot {Uri} failed to load", uri);
            return null;
        }
    }
}
