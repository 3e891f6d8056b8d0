// Tek satır metin isteyen modal (ör. izlenen parametre adı). Görünür bir uygulama
// penceresi bulunursa owner olur; yoksa CenterScreen ile açılır.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.Views.Shared
{
    /// <summary>
    /// Tek metin girişli modal. <see cref="Prompt"/> OK'de trim'lenmiş metni,
    /// Cancel'de null döndürür.
    /// </summary>
    public partial class TextPromptDialog : Window
    {
        /// <summary>Trim'lenmiş kullanıcı girdisi.</summary>
        public string Value => InputBox.Text?.Trim() ?? string.Empty;

        /// <summary>
        /// Bir dialog açar; OK basıldıysa trim'lenmiş metni, Cancel'de null döner.
        /// Owner = ilk görünür uygulama penceresi (varsa).
        /// </summary>
        public static string Prompt(string title, string initial)
        {
            // A null initial value becomes empty text, so OK starts disabled.
            var dlg = new TextPromptDialog(title, initial ?? string.Empty);
            using (ModalScope.Enter())
            {
                bool? ok = dlg.ShowDialog();
                // Value is trimmed, so "  ab " returns "ab"; cancel or close returns null, never
                // an empty string.
                return ok == true ? dlg.Value : null;
            }
        }

        public TextPromptDialog(string title, string initial)
        {
            InitializeComponent();

            TitleText.Text = title ?? string.Empty;
            InputBox.Text = initial ?? string.Empty;
            // Called before the TextChanged handler could run after the initial assignment, so the
            // button state matches the initial text.
            UpdateOk();

            var owner = System.Windows.Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsVisible && !ReferenceEquals(w, this));
            if (owner != null)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            Loaded += (_, __) =>
            {
                try { ThemeManager.Register(this); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[TextPromptDialog] theme registration failed: {ex}"); }
                // Focus is set in Loaded because the TextBox cannot take focus before the window
                // is shown; selecting all lets typing replace the initial text.
                InputBox.SelectAll();
                InputBox.Focus();
            };
        }

        private void UpdateOk()
        {
            bool hasText = !string.IsNullOrWhiteSpace(InputBox.Text);
            OkBtn.IsEnabled = hasText;
            OkBtn.Opacity = hasText ? 1.0 : 0.45;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e) => UpdateOk();

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // A whitespace-only input leaves the dialog open even when triggered through the
            // default button.
            if (string.IsNullOrWhiteSpace(InputBox.Text)) return;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

        private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
