/*
 * Connects framework elements to the shared theme manager once each: Attach hooks Loaded and also
 * registers right away when the element is already loaded. Register records each element in a weak
 * table, so repeated Loaded events or Attach calls don't register it twice and the table doesn't
 * keep elements alive. Failures are traced, not thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;

namespace SynthesisCockpit.Helpers;

/// <summary>
/// Rattache un <see cref="FrameworkElement"/> au singleton
/// <c>Lordador.UI.Helpers.ThemeManager</c> pour qu'il reçoive les mises à jour
/// dynamiques des ressources <c>ThemeBg*</c> / <c>ThemeText*</c> / <c>ThemeBorder</c>.
/// </summary>
public static class ThemeScope
{
    private static readonly ConditionalWeakTable<FrameworkElement, object> _attached = new();

    private static readonly object _marker = new();

    public static void Attach(FrameworkElement? element)
    {
        if (element is null) return;

        element.Loaded += OnLoaded;
        if (element.IsLoaded) Register(element);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el) Register(el);
    }

    private static void Register(FrameworkElement element)
    {
        try
        {
            if (_attached.TryGetValue(element, out _)) return;

            _attached.Add(element, _marker);
            Lordador.UI.Helpers.ThemeManager.Register(element);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SynthesisCockpit] ThemeScope.Attach failed: {ex}");
        }
    }
}
