using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lordador.UI.Controls
{
    /// <summary>
    /// Styled, localized confirmation / notification dialog — replaces the raw
    /// <see cref="MessageBox"/>.
    ///
    /// The dialog registers with the ThemeManager before it is shown, so it
    /// follows the active Dark / Light theme; the severity badge uses Tokens
    /// resource references.
    ///
    /// OWNERSHIP: the owner is the window passed by the caller, else the one
    /// returned by <see cref="OwnerResolver"/>; without a usable owner the dialog
    /// centres on the screen and is parented to the process's main window.
    ///
    /// This class reads and writes ONLY its own WPF state.
    /// </summary>
    public partial class MessageDialog : Window
    {
        /// <summary>Default dialog caption when the caller passes none.</summary>
        public static string DefaultTitle { get; set; } = "Lordador";

        /// <summary>
        /// Dispatcher used when a dialog is triggered from a thread other than its
        /// own; null means the call always runs inline.
        /// </summary>
        public static System.Windows.Threading.Dispatcher UiDispatcher { get; set; }

        /// <summary>
        /// Optional owner resolver: returns the dialog's owner, or null. A resolver
        /// that throws is treated as returning null.
        /// </summary>
        public static Func<Window> OwnerResolver { get; set; }

        /// <summary>
        /// Stays false unless Primary_Click ran in a confirm dialog. Closing by ×, Escape, or any
        /// other way leaves it false.
        /// </summary>
        private bool _affirmative;
        private bool _isConfirm;
        private Window _owner;

        // ── Construction / entry points ──────────────────────────────────────────────

        private MessageDialog() => InitializeComponent();

        /// <summary>Informational message with a single Close button.</summary>
        public static void Info(string message, string title = null, Window owner = null) =>
            Show(message, title, MessageSeverity.Info, owner);

        /// <summary>Warning message with a single Close button.</summary>
        public static void Warning(string message, string title = null, Window owner = null) =>
            Show(message, title, MessageSeverity.Warning, owner);

        /// <summary>Error message with a single Close button.</summary>
        public static void Error(string message, string title = null, Window owner = null) =>
            Show(message, title, MessageSeverity.Error, owner);

        /// <summary>Modal information popup with a single default Close button.</summary>
        public static void Show(string message, string title = null,
                                MessageSeverity severity = MessageSeverity.Info,
                                Window owner = null)
        {
            // Marshal swallows every failure, so a dialog that fails to open comes back as nothing
            // shown.
            Marshal(() =>
            {
                var dlg = Build(message, title, severity, owner);
                dlg.SecondaryBtn.Visibility = Visibility.Collapsed;
                dlg.PrimaryBtn.Content = Tr("Action_Close", "Close");
                dlg.ShowModal();
            });
        }

        /// <summary>
        /// Confirmation popup with two default options.
        /// Returns true ONLY when the affirmative (primary) option is chosen;
        /// Cancel / No, the × button and Escape all return false.
        /// </summary>
        public static bool Confirm(string message, string title = null,
                                   string affirmativeText = null, string negativeText = null,
                                   MessageSeverity severity = MessageSeverity.Question,
                                   Window owner = null)
        {
            // Captured by the closure. If Marshal fails, the result stays false, which counts as
            // declined.
            bool confirmed = false;
            Marshal(() =>
            {
                var dlg = Build(message, title, severity, owner);
                dlg._isConfirm = true;
                dlg.SecondaryBtn.Visibility = Visibility.Visible;
                dlg.SecondaryBtn.Content = negativeText ?? Tr("Dialog_No", "No");
                dlg.PrimaryBtn.Content = affirmativeText ?? Tr("Dialog_Yes", "Yes");
                dlg.ShowModal();
                // Read after ShowDialog returns, which is once the dialog has closed.
                confirmed = dlg._affirmative;
            });
            return confirmed;
        }

        /// <summary>
        /// Destructive-action confirmation: identical result semantics to
        /// <see cref="Confirm"/>, but focus opens on the NEGATIVE (No) button and
        /// Enter cancels — a reflexive Enter must never delete data.
        /// </summary>
        public static bool ConfirmDefaultNo(string message, string title = null,
                                            string affirmativeText = null, string negativeText = null,
                                            MessageSeverity severity = MessageSeverity.Question,
                                            Window owner = null)
        {
            bool confirmed = false;
            Marshal(() =>
            {
                var dlg = Build(message, title, severity, owner);
                dlg._isConfirm = true;
                dlg.SecondaryBtn.Visibility = Visibility.Visible;
                dlg.SecondaryBtn.Content = negativeText ?? Tr("Dialog_No", "No");
                dlg.PrimaryBtn.Content = affirmativeText ?? Tr("Dialog_Yes", "Yes");
                // The Enter default moves to No, so Enter cancels instead of confirming.
                dlg.PrimaryBtn.IsDefault = false;
                dlg.SecondaryBtn.IsDefault = true;
                // Focus can only move once the visual tree is loaded, which is why this waits for
                // Loaded. Without it, focus opens on the primary button.
                dlg.Loaded += (s, e) =>
                {
                    try { dlg.SecondaryBtn.Focus(); }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[Lordador.UI] ConfirmDefaultNo focus failed: " + ex);
                    }
                };
                dlg.ShowModal();
                confirmed = dlg._affirmative;
            });
            return confirmed;
        }

        // ── Implementation ───────────────────────────────────────────────────────────

        private static MessageDialog Build(string message, string title,
                                           MessageSeverity severity, Window owner)
        {
            var dlg = new MessageDialog();
            // Both null and empty titles fall back to DefaultTitle.
            dlg.TitleText.Text = string.IsNullOrEmpty(title) ? DefaultTitle : title;
            dlg.MessageText.Text = message ?? string.Empty;
            dlg.ApplySeverity(severity);
            dlg._owner = owner;
            return dlg;
        }

        /// <summary>
        /// Severity → glyph / badge styling. Every colour is a Tokens.* DynamicResource:
        /// the badge uses the theme tints (TealSoftBrush / WarnSoftBrush /
        /// DangerSoftBrush), never a hardcoded ARGB.
        /// </summary>
        private void ApplySeverity(MessageSeverity severity)
        {
            string glyph, accentKey, tintKey;
            switch (severity)
            {
                case MessageSeverity.Warning:  glyph = "!"; accentKey = "WarningBrush"; tintKey = "WarnSoftBrush";   break;
                case MessageSeverity.Error:
                case MessageSeverity.Danger:   glyph = "!"; accentKey = "DangerBrush";  tintKey = "DangerSoftBrush"; break;
                case MessageSeverity.Question: glyph = "?"; accentKey = "TealBrush";    tintKey = "TealSoftBrush";   break;
                default:                       glyph = "i"; accentKey = "TealBrush";    tintKey = "TealSoftBrush";   break;
            }

            GlyphText.Text = glyph;
            // Resource references, not one-time lookups, so the badge recolours when ThemeManager
            // swaps packs while the dialog is open.
            GlyphText.SetResourceReference(TextBlock.ForegroundProperty, accentKey);
            GlyphBadge.SetResourceReference(Border.BackgroundProperty, tintKey);
        }

        /// <summary>
        /// Enlists the dialog in the Token Engine, resolves its owner and shows it modally.
        /// </summary>
        private void ShowModal()
        {
            // Registered before anything is shown, so the first frame already has theme tokens.
            // The weak reference lets the closed dialog be collected.
            Lordador.UI.Helpers.ThemeManager.Register(this);

            // Owner only when it is a loaded window other than this dialog.
            var owner = _owner ?? SafeResolveOwner();
            // An owner that is not loaded is rejected. WPF throws when Owner is set to a window
            // that has not been shown, and a window cannot own itself.
            if (owner != null && owner != this && owner.IsLoaded)
            {
                Owner = owner;
            }
            else
            {
                // No usable owner → centre on the screen and parent the native
                // window to the process's main window.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                try
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(this);
                    // A native handle must exist before a native owner can be set. The main window
                    // handle may be zero, which leaves the dialog without an owner.
                    helper.EnsureHandle();
                    helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[Lordador.UI] MessageDialog owner fallback failed: " + ex);
                }
            }

            ShowActivated = true;
            // Blocks until the dialog closes. The result fields are read only after this returns.
            ShowDialog();
        }

        private static Window SafeResolveOwner()
        {
            try { return OwnerResolver?.Invoke(); }
            catch (Exception ex)
            {
                Trace.WriteLine("[Lordador.UI] MessageDialog.OwnerResolver threw: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the registered UI dispatcher when the
        /// caller is on another thread, inline otherwise; any unexpected failure is
        /// traced and swallowed so a notification can never crash the caller.
        /// </summary>
        private static void Marshal(Action action)
        {
            try
            {
                var d = UiDispatcher;
                // With no dispatcher set, or when already on the right thread, the action runs on
                // the caller's thread. That thread must then be able to host WPF windows.
                if (d == null || d.CheckAccess()) action();
                else d.Invoke(action);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Lordador.UI] MessageDialog failed to display: " + ex);
            }
        }

        // ── Event handlers ──

        /// <summary>Title strip = drag handle for the borderless window.</summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the button is no longer down, so the pressed check is repeated
            // and the exception is caught.
            try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
            catch (InvalidOperationException) { /* released between check and drag */ }
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            // Show reuses the primary button for Close. Without _isConfirm, pressing it does not
            // count as an affirmative answer.
            _affirmative = _isConfirm;
            Close();
        }

        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            _affirmative = false;
            Close();
        }

        /// <summary>Escape = the negative / dismiss action.</summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            _affirmative = false;
            // Marked handled, so Escape does not also reach IsCancel or a default button.
            e.Handled = true;
            Close();
        }

        /// <summary>Localized string via LocalizationService, falling back to the English literal.</summary>
        private static string Tr(string key, string fallback)
        {
            string s = Helpers.LocalizationService.GetString(key);
            // A lookup that returns the key itself is treated as untranslated and falls back to
            // the English text.
            return string.IsNullOrEmpty(s) || s == key ? fallback : s;
        }
    }
}
