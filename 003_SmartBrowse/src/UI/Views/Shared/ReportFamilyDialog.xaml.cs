// Aile raporlama modal'ı: 3 seçenek (copyright/abuse/other) + açıklama.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.Views.Shared
{
    /// <summary>
    /// Aile raporlama modal'ı. Kullanıcı reason + (opsiyonel) açıklama girer,
    /// "Raporu Gönder" → submit ViewModel'e DialogResult=true ile döner.
    /// </summary>
    public partial class ReportFamilyDialog : Window
    {
        /// <summary>"copyright", "abuse", "other" — submit anında doğru radio'dan set edilir.</summary>
        public string ReportType { get; private set; } = "copyright";

        /// <summary>Trim edilmiş açıklama — kullanıcı yazmamışsa string.Empty döner.</summary>
        public string Description => DescBox.Text?.Trim() ?? string.Empty;

        public ReportFamilyDialog(string familyName)
        {
            InitializeComponent();

            // Aile adını başlığa yerleştir (varsa) — LocalizationService format'ı "{0}"
            var fmt = LocalizationService.GetString("Report_Title");
            // string.Format throws FormatException if the localized text holds a placeholder index
            // above {0}.
            TitleText.Text = string.Format(fmt, familyName ?? string.Empty);

            // Owner: ilk görünür uygulama penceresi — modal olarak önünde açılsın.
            var owner = System.Windows.Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsVisible && !ReferenceEquals(w, this));
            // The owner is chosen in the constructor, so the window that is visible at
            // construction time owns the dialog.
            if (owner != null)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Tema kaydı yüklemede yapılır, ardından durum güncellenir.
            Loaded += (_, __) =>
            {
                try { ThemeManager.Register(this); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[ReportFamilyDialog] theme registration failed: {ex}"); }
                // Recomputes the state once all named controls exist, covering the early Checked
                // event that UpdateState ignored.
                UpdateState();
            };
        }

        // ════════ State / Enable-Disable ════════

        /// <summary>"Diğer"de açıklama zorunlu; copyright/abuse'ta opsiyonel.</summary>
        private bool IsOther => ReasonOther.IsChecked == true;

        private void UpdateState()
        {
            // InitializeComponent sırasında varsayılan işaretli radio'nun Checked event'ı,
            // sonraki alanlar atanmadan tetiklenir. Null olanlar varken çıkılır;
            // durum Loaded'da yeniden hesaplanır.
            if (ReasonAbuse == null || ReasonOther == null || DescBox == null) return;

            // ReportType tracks the current radio on every change, not only at submit.
            ReportType = SelectedTag();

            RequiredHint.Visibility = IsOther ? Visibility.Visible : Visibility.Collapsed;

            // "Diğer" seçili ve açıklama boşsa Gönder disabled.
            bool canSubmit = !IsOther || !string.IsNullOrWhiteSpace(DescBox.Text);
            SubmitBtn.IsEnabled = canSubmit;
            // Opacity 0.45 dims the disabled button, matching the other dialogs.
            SubmitBtn.Opacity = canSubmit ? 1.0 : 0.45;
        }

        private string SelectedTag()
        {
            if (ReasonAbuse.IsChecked == true) return "abuse";
            if (ReasonOther.IsChecked == true) return "other";
            return "copyright";
        }

        // ════════ Event handlers ════════

        private void OnReasonChanged(object sender, RoutedEventArgs e) => UpdateState();

        private void OnDescChanged(object sender, TextChangedEventArgs e) => UpdateState();

        private void OnSubmit(object sender, RoutedEventArgs e)
        {
            // Defensive: disabled iken tıklanırsa submit etme
            if (IsOther && string.IsNullOrWhiteSpace(DescBox.Text)) return;

            // Re-read here so the returned type matches the radio checked at the moment of submit.
            ReportType = SelectedTag();
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
