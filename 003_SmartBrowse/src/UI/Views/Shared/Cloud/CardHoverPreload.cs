using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Serilog;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.Views.Shared.Cloud;

/// <summary>
/// Attached behavior for a discover card: after the pointer rests on it for a short moment, call the
/// view-model's hover preload. That is the earliest signal that the family's detail is about to be
/// needed — the card is being considered — so the detail is ready by the time it's opened.
/// A pointer that only passes over is a mouse-leave away from cancelling, so it costs nothing.
/// </summary>
public static class CardHoverPreload
{
    /// <summary>
    /// How long the pointer must rest before prefetching. Short enough that a preload started here
    /// lands well before a click; long enough that a pointer merely passing over doesn't fire one.
    /// </summary>
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(150);

    /// <summary>Bind to the card's <c>Border</c>. Pure view state — no data shape touched.</summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(CardHoverPreload),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Per-element timer slot, so each card tracks its own pending preload and a leave can find and
    /// cancel it.
    /// </summary>
    private static readonly DependencyProperty TimerProperty =
        DependencyProperty.RegisterAttached("Timer", typeof(DispatcherTimer), typeof(CardHoverPreload));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;
        // Unhook first so toggling Enabled true twice never attaches the handlers twice; false
        // leaves them detached.
        el.MouseEnter -= OnEnter;
        el.MouseLeave -= OnLeave;
        if ((bool)e.NewValue)
        {
            el.MouseEnter += OnEnter;
            el.MouseLeave += OnLeave;
        }
    }

    private static void OnEnter(object sender, MouseEventArgs e)
    {
        try
        {
            var el = (FrameworkElement)sender;
            // A re-entry without a leave would otherwise leave an earlier timer running and fire a
            // second preload.
            Stop(el);

            // The data context is checked now, but the tick reads it again because a recycled card
            // may have changed item in the 150 ms.
            if (el.DataContext is not CloudFamilyItemViewModel item || !item.CanPreloadOnHover) return;

            // Background priority keeps the tick behind input and layout work on the UI thread.
            var timer = new DispatcherTimer(DispatcherPriority.Background, el.Dispatcher) { Interval = Delay };
            timer.Tick += (_, _) =>
            {
                // Stopping before the call makes the preload one-shot per rest; without it the
                // timer would fire again every 150 ms.
                Stop(el);
                (el.DataContext as CloudFamilyItemViewModel)?.PreloadOnHover();
            };
            el.SetValue(TimerProperty, timer);
            timer.Start();
        }
        catch (Exception ex) { Log.Error(ex, "Cloud card hover preload could not start"); }
    }

    private static void OnLeave(object sender, MouseEventArgs e)
    {
        try { Stop((FrameworkElement)sender); }
        catch (Exception ex) { Log.Error(ex, "Cloud card hover preload could not stop"); }
    }

    private static void Stop(FrameworkElement el)
    {
        if (el.GetValue(TimerProperty) is not DispatcherTimer timer) return;
        timer.Stop();
        el.ClearValue(TimerProperty);
    }
}
