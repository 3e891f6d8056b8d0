using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Serilog;

namespace SynthesisCockpit.Views
{
    public partial class RejectionCommentDialog : Window
    {
        // Locate action passed by the host (focus the row in Syntheseur). Kept as
        // a delegate so the dialog stays decoupled from the VM/Revit.
        private Action<AffectedItem> _locate;

        // Generalised confirmation dialog used for both:
        //  - creator-side rejection comments (without titleKey/confirmKey the
        //    XAML's rejection labels stay), and
        //  - host-side downstream-modification warning (Validé/Commandée reservation
        //    being modified with children; Oui/Annuler and danger styling).
        // The caller owns the downstream side-effect; this dialog only returns a choice.
        public string Comment { get; private set; }
        /// <summary>
        /// Set only through CloseWith, so it stays false when the window is closed from its chrome
        /// without pressing a button.
        /// </summary>
        public bool Confirmed { get; private set; }

        /// <summary>
        /// Both keys are optional resource keys; null or empty leaves the XAML text in place for
        /// that label.
        /// </summary>
        public RejectionCommentDialog(string titleKey = null, string confirmKey = null)
        {
            InitializeComponent();
            ThemeScope.Attach(this);
            // Focus is deferred to Loaded because the text box cannot take keyboard focus before
            // the window is shown.
            Loaded += (_, __) => TbComment.Focus();

            // Apply optional label overrides. Keeping the XAML labels when no
            // keys are supplied keeps existing call sites unchanged.
            try
            {
                if (!String.IsNullOrEmpty(titleKey))
                    TitleText.Text = LocalizationService.GetString(titleKey);
                if (!String.IsNullOrEmpty(confirmKey))
                    ConfirmBtn.Content = LocalizationService.GetString(confirmKey);
            }
            catch (Exception ex)
            {
                // Resource lookup is best-effort; XAML default label remains if it
                // fails, but log per the project's no-silent-swallowing rule.
                Log.Warning(ex, "RejectionCommentDialog: label override failed ({TitleKey}/{ConfirmKey})", titleKey, confirmKey);
            }
        }

        // Structural projection of a reservation, kept independent from the
        // ViewModel's internal VM entry type while still carrying the host
        // element for the Locate action.
        public sealed class AffectedItem
        {
            public string Number { get; set; }
            public string Meta { get; set; }
            public string Uid { get; set; }
            public bool CanLocate { get; set; }
            public object Tag { get; set; }

            // Builds a display row from a summary reservation (model type), so
            // callers avoid depending on the ViewModel's internal item type.
            public static AffectedItem From(ReservationEntry e)
            {
                if (e == null) return null;
                // Blank parts are dropped before joining, so "Lot · Level · HostType" never shows
                // empty segments or doubled separators.
                string MetaParts = string.Join(" · ",
                    new[] { e.Lot, e.Level, e.HostType }.Where(s => !string.IsNullOrWhiteSpace(s)));
                // CanLocate is left false here; SetAffectedReservations sets it once it knows
                // whether a locate action exists.
                return new AffectedItem
                {
                    Number = !string.IsNullOrWhiteSpace(e.Number) ? e.Number : $"RSV {e.RevitElementId}",
                    Meta = MetaParts.Length > 0 ? MetaParts : null,
                    Uid = e.Uid,
                    Tag = e
                };
            }
        }

        /// <summary>
        /// Optional informative list of reservations that the validated action will
        /// bundle (cascade: an opening's children, of which validated lock, the
        /// others are simply refused). Each item can be located in Syntheseur via
        /// <paramref name="locate"/> when provided. Safe to omit (refusal flow).
        /// </summary>
        public void SetAffectedReservations(IEnumerable<AffectedItem> items, Action<AffectedItem> locate = null)
        {
            var list = (items ?? Enumerable.Empty<AffectedItem>()).Where(i => i != null).ToList();
            // An empty or all-null list leaves the section hidden and keeps any previous locate
            // action.
            if (list.Count == 0) return;
            _locate = locate;
            foreach (var it in list)
            {
                // Locate is possible only when a host action was supplied.
                it.CanLocate = locate != null;
            }
            // The section becomes visible only after its ItemsSource is set, so it never shows
            // empty.
            AffectedList.ItemsSource = list;
            AffectedSection.Visibility = Visibility.Visible;
        }

        private void TbComment_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A whitespace-only comment keeps the confirm button disabled, so a confirmed result
            // always carries a non-empty comment.
            ConfirmBtn.IsEnabled = !String.IsNullOrWhiteSpace(TbComment.Text);
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed before storing; the enable rule above guarantees the result is non-empty.
            Comment = TbComment.Text.Trim();
            CloseWith(true);
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            CloseWith(false);
        }

        // Prefer DialogResult when shown modally (preserves the original caller
        // contract), but fall back to Close() when the window is not modal:
        // setting DialogResult throws InvalidOperationException in that case.
        private void CloseWith(bool confirmed)
        {
            // Confirmed is set before closing so it can be read whichever close path runs.
            Confirmed = confirmed;
            try
            {
                DialogResult = confirmed;
            }
            catch (InvalidOperationException)
            {
                // Non-modal (or IsVisible state mismatch): close the window instead.
                Close();
            }
        }

        private void LocateBtn_Click(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            // Each row's button gets its AffectedItem through DataContext; anything else is
            // ignored.
            if (!(fe?.DataContext is AffectedItem item)) return;
            try
            {
                _locate?.Invoke(item);
            }
            catch (Exception ex)
            {
                // Locate is best-effort and must not crash the confirmation dialog,
                // but never swallow it silently: log so a stale/missing handler
                // stays diagnosable.
                Log.Warning(ex, "RejectionCommentDialog: locate failed for {Uid}", item.Uid);
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws if the button is no longer pressed when the call runs.
                try { DragMove(); } catch { }
            }
        }
    }
}
