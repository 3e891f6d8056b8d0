/*
 * Lets a button act as the anchor for a floating surface, and positions that surface in a common
 * layer under the anchor. Setting the attached AnchorKind hooks the button's Click, which raises a
 * bubbling OpenRequested event carrying the kind and the button. Whoever handles that event calls
 * FieldOverlayHost.OnOpenRequested, which points every registered overlay of that kind at the
 * clicked anchor. The host places overlays through their Margin inside its layer panel when they
 * become visible, change size, or Reposition is called. When a stored anchor is no longer loaded,
 * FindAnchor searches the registration's scope for a replacement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Production.UI.Controls
{
    /// <summary>Which floating surface a field's anchor opens: a validation popup or a
    /// hierarchy picker.</summary>
    public enum FieldOverlayKind
    {
        /// <summary>
        /// The default. No click handler is attached for this value, and FindAnchor never matches
        /// it.
        /// </summary>
        None,
        Validation,
        Hierarchy,
    }

    /// <summary>Horizontal edge the overlay hangs off its anchor.</summary>
    public enum FieldOverlayAlign
    {
        Left,
        Right,
    }

    /// <summary>Handler of <see cref="FieldOverlay.OpenRequestedEvent"/>.</summary>
    public delegate void FieldOverlayEventHandler(object sender, FieldOverlayEventArgs e);

    /// <summary>Raised on a field block when its anchor asks for its overlay.</summary>
    public sealed class FieldOverlayEventArgs : RoutedEventArgs
    {
        public FieldOverlayEventArgs(
            RoutedEvent routedEvent,
            object source,
            FieldOverlayKind kind,
            FrameworkElement anchor)
            : base(routedEvent, source)
        {
            Kind = kind;
            Anchor = anchor;
        }

        public FieldOverlayKind Kind { get; }

        /// <summary>The anchor that raised the event.</summary>
        public FrameworkElement Anchor { get; }
    }

    /// <summary>
    /// Marks a button as the anchor of a field's overlay; clicking it raises
    /// <see cref="OpenRequestedEvent"/> with the kind set in <see cref="AnchorKindProperty"/>.
    /// </summary>
    public static class FieldOverlay
    {
        /// <summary>
        /// Bubbles, so a field block or any ancestor of the anchor can handle the request.
        /// </summary>
        public static readonly RoutedEvent OpenRequestedEvent = EventManager.RegisterRoutedEvent(
            "OpenRequested",
            RoutingStrategy.Bubble,
            typeof(FieldOverlayEventHandler),
            typeof(FieldOverlay));

        public static readonly DependencyProperty AnchorKindProperty = DependencyProperty
            .RegisterAttached(
                "AnchorKind",
                typeof(FieldOverlayKind),
                typeof(FieldOverlay),
                new PropertyMetadata(FieldOverlayKind.None, OnAnchorKindChanged));

        public static void SetAnchorKind(DependencyObject element, FieldOverlayKind value)
            => element.SetValue(AnchorKindProperty, value);

        public static FieldOverlayKind GetAnchorKind(DependencyObject element)
            => (FieldOverlayKind)element.GetValue(AnchorKindProperty);

        private static void OnAnchorKindChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // Other elements keep the value without click wiring, but FindAnchor can still return
            // them as anchors.
            if (d is not ButtonBase button)
            {
                return;
            }

            // Removing the handler first keeps a change between two non-None kinds from
            // subscribing twice. Removing a handler that was never added does nothing.
            button.Click -= OnAnchorClicked;
            if ((FieldOverlayKind)e.NewValue != FieldOverlayKind.None)
            {
                button.Click += OnAnchorClicked;
            }
        }

        private static void OnAnchorClicked(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement anchor)
            {
                return;
            }

            // The kind is read at click time, so the event reflects the current attached value.
            // The anchor is both the event source and the Anchor.
            anchor.RaiseEvent(new FieldOverlayEventArgs(
                OpenRequestedEvent,
                anchor,
                GetAnchorKind(anchor),
                anchor));
        }

        /// <summary>
        /// Finds the first anchor of <paramref name="kind"/> at or under <paramref name="root"/>,
        /// searching the visual tree depth first.
        /// </summary>
        public static FrameworkElement FindAnchor(
            DependencyObject root,
            FieldOverlayKind kind)
        {
            if (root is null || kind == FieldOverlayKind.None)
            {
                return null;
            }

            // The root is checked before its children, and children are searched in index order,
            // so the earliest match in that order wins when several anchors share a kind.
            if (root is FrameworkElement element
                && GetAnchorKind(element) == kind)
            {
                return element;
            }

            // Only the visual tree is walked, so an element whose template is not applied yet has
            // no children here and the search can return null.
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var found = FindAnchor(VisualTreeHelper.GetChild(root, i), kind);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Places a detail surface under its field's anchor in a panel shared by every field
    /// block, so no block clips it.
    /// </summary>
    public sealed class FieldOverlayHost
    {
        /// <summary>
        /// The gap, in device-independent pixels, between the anchor's bottom edge and the
        /// overlay's top edge.
        /// </summary>
        public const double Offset = 4;

        private readonly Panel _layer;
        /// <summary>
        /// Entries are only ever added. The handlers attached in Register capture their own entry,
        /// and OnOpenRequested updates these same instances.
        /// </summary>
        private readonly List<Registration> _registrations = [];

        public FieldOverlayHost(Panel layer)
        {
            _layer = layer ?? throw new ArgumentNullException(nameof(layer));
        }

        public void Register(
            FrameworkElement overlay,
            FieldOverlayKind kind,
            FieldOverlayAlign align,
            FrameworkElement anchor,
            DependencyObject anchorScope)
        {
            // A null overlay is ignored without being registered.
            if (overlay is null)
            {
                return;
            }

            var registration = new Registration
            {
                Overlay = overlay,
                Kind = kind,
                Align = align,
                Anchor = anchor,
                AnchorScope = anchorScope,
            };
            _registrations.Add(registration);

            // Placement runs only when the overlay becomes visible. Hiding it leaves the margin as
            // it was.
            overlay.IsVisibleChanged += (_, _) =>
            {
                if (overlay.IsVisible)
                {
                    Place(registration);
                }
            };
            // Size matters because right alignment and clamping both use the overlay's width and
            // height.
            overlay.SizeChanged += (_, _) =>
            {
                if (overlay.IsVisible)
                {
                    Place(registration);
                }
            };
        }

        /// <summary>
        /// Only retargets the anchors. Placement waits for a visibility or size change, or for
        /// Reposition. Every registration of the requested kind follows the same anchor.
        /// </summary>
        public void OnOpenRequested(FieldOverlayEventArgs e)
        {
            if (e?.Anchor is null)
            {
                return;
            }

            for (var i = 0; i < _registrations.Count; i++)
            {
                if (_registrations[i].Kind == e.Kind)
                {
                    _registrations[i].Anchor = e.Anchor;
                }
            }
        }

        /// <summary>
        /// For layout changes that raise neither of the overlay's own events, such as the anchor
        /// moving. Hidden overlays are skipped.
        /// </summary>
        public void Reposition()
        {
            for (var i = 0; i < _registrations.Count; i++)
            {
                if (_registrations[i].Overlay.IsVisible)
                {
                    Place(_registrations[i]);
                }
            }
        }

        private void Place(Registration registration)
        {
            try
            {
                var anchor = ResolveAnchor(registration);
                // A layer with zero width has not been laid out yet, so there is nothing to place
                // against.
                if (anchor is null || !anchor.IsVisible || _layer.ActualWidth <= 0)
                {
                    return;
                }

                // TranslatePoint throws InvalidOperationException when the anchor and the layer
                // share no visual ancestor. The catch below handles that case.
                var origin = anchor.TranslatePoint(
                    new Point(0, anchor.ActualHeight + Offset),
                    _layer);
                var overlay = registration.Overlay;
                // Before the first layout pass ActualWidth is 0, so the measured desired size is
                // used instead.
                var width = overlay.ActualWidth > 0
                    ? overlay.ActualWidth : overlay.DesiredSize.Width;
                var height = overlay.ActualHeight > 0
                    ? overlay.ActualHeight : overlay.DesiredSize.Height;
                // Right alignment lines up the right edges. For example, origin.X 100, anchor
                // width 80 and overlay width 200 give x = −20, which the clamp then raises to 0.
                var x = registration.Align == FieldOverlayAlign.Right
                    ? origin.X + anchor.ActualWidth - width
                    : origin.X;
                x = Clamp(x, 0, _layer.ActualWidth - width);
                // Clamping y keeps the overlay inside the layer. Near the bottom this pushes it
                // up, possibly over its anchor.
                var y = Clamp(origin.Y, 0, _layer.ActualHeight - height);

                // Left and Top alignment make the margin an offset from the layer's top-left
                // corner.
                overlay.HorizontalAlignment = HorizontalAlignment.Left;
                overlay.VerticalAlignment = VerticalAlignment.Top;
                overlay.Margin = new Thickness(x, y, 0, 0);
            }
            catch (InvalidOperationException failure)
            {
                // Placement re-runs on visibility and size changes.
                Serilog.Log.Debug(failure, "Check-in overlay placement skipped");
            }
        }

        /// <summary>
        /// When the overlay is larger than the layer, max falls below min and min wins. For
        /// example, a layer 300 wide and an overlay 400 wide give max −100, so x is 0 and the
        /// overlay is pinned to the left edge.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (max < min)
            {
                return min;
            }

            return value < min ? min : value > max ? max : value;
        }

        private FrameworkElement ResolveAnchor(Registration registration)
        {
            // Keep the last anchor while it is loaded; otherwise look it up again under the scope.
            if (registration.Anchor is { IsLoaded: true })
            {
                return registration.Anchor;
            }

            // If the search finds nothing, the old, unloaded anchor is kept. Place then skips it
            // unless it still reports being visible.
            registration.Anchor = FieldOverlay.FindAnchor(
                registration.AnchorScope,
                registration.Kind) ?? registration.Anchor;
            return registration.Anchor;
        }

        /// <summary>
        /// A class rather than a struct, so the captured handlers and OnOpenRequested all see the
        /// same Anchor when it is replaced.
        /// </summary>
        private sealed class Registration
        {
            public FrameworkElement Overlay;
            public FieldOverlayKind Kind;
            public FieldOverlayAlign Align;
            public FrameworkElement Anchor;
            public DependencyObject AnchorScope;
        }
    }
}
