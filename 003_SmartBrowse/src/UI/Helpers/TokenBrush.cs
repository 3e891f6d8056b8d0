using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace SmartBrowse.UI.Helpers;

/// <summary>
/// Attached brush properties that resolve a theme TOKEN by key at the consuming
/// element (<see cref="FrameworkElement.SetResourceReference(DependencyProperty, object)"/>),
/// so brushes inside a grid row <see cref="System.Windows.Data.DataTemplate"/> follow
/// the active theme dictionaries. A Setter&apos;s Value cannot be a per-card resource key
/// computed at runtime, so these properties are the straight equivalent (reference, don&apos;t
/// transform) that assign the element&apos;s actual dependency property.
/// </summary>
public static class TokenBrush
{
    // ----- Fill (Shape.Fill) -----
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.RegisterAttached(
            "Fill", typeof(string), typeof(TokenBrush),
            new PropertyMetadata(null, OnFillChanged));

    public static string GetFill(DependencyObject obj) => (string)obj.GetValue(FillProperty);
    public static void SetFill(DependencyObject obj, string value) => obj.SetValue(FillProperty, value);

    private static void OnFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only Shape elements are handled; on any other element the property is ignored.
        if (d is not Shape shape) return;
        var key = e.NewValue as string;
        // Null or empty keys leave the existing reference in place; clearing the token does not
        // clear the brush.
        if (key is null || key.Length == 0) return;
        // A resource reference, not a one-time lookup, so the fill updates when theme dictionaries
        // are swapped.
        shape.SetResourceReference(Shape.FillProperty, key);
    }

    // ----- Background (Border / Panel / Control) -----
    public static readonly DependencyProperty BackgroundProperty =
        DependencyProperty.RegisterAttached(
            "Background", typeof(string), typeof(TokenBrush),
            new PropertyMetadata(null, OnBackgroundChanged));

    public static string GetBackground(DependencyObject obj) => (string)obj.GetValue(BackgroundProperty);
    public static void SetBackground(DependencyObject obj, string value) => obj.SetValue(BackgroundProperty, value);

    private static void OnBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var key = e.NewValue as string;
        if (key is null || key.Length == 0) return;
        // Border is tested before Panel and Control because it derives from neither and has its
        // own Background property; other element types are ignored.
        if (d is Border border)
            border.SetResourceReference(Border.BackgroundProperty, key);
        else if (d is Panel panel)
            panel.SetResourceReference(Panel.BackgroundProperty, key);
        else if (d is Control control)
            control.SetResourceReference(Control.BackgroundProperty, key);
    }

    // ----- Foreground (TextBlock / Control) -----
    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.RegisterAttached(
            "Foreground", typeof(string), typeof(TokenBrush),
            new PropertyMetadata(null, OnForegroundChanged));

    public static string GetForeground(DependencyObject obj) => (string)obj.GetValue(ForegroundProperty);
    public static void SetForeground(DependencyObject obj, string value) => obj.SetValue(ForegroundProperty, value);

    private static void OnForegroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var key = e.NewValue as string;
        if (key is null || key.Length == 0) return;
        // TextBlock.Foreground and Control.Foreground are owners of
        // TextElement.ForegroundProperty, so one reference covers both.
        if (d is FrameworkElement fe)
            fe.SetResourceReference(TextElement.ForegroundProperty, key);
    }
}
