// Aile indirmede sabit klasör seçimi için modal. Görünür bir uygulama penceresinin
// önüne gelir ve tema kaynaklarıyla kaplanır.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.Views.Shared
{
    /// <summary>
    /// Sabit klasör seçimi. Modal açılır, kullanıcı klasörü listeden seçer,
    /// Kaydet ile kapanır. Cancel'da seçim null döner → aile bu kez indirilmez.
    /// </summary>
    public partial class FolderPickDialog : Window
    {
        /// <summary>Kaydet ile dönen seçim. Cancel ise null.</summary>
        public FolderOption? Selected { get; private set; }

        /// <summary>
        /// Dialog'u senkron açar. Görünür bir uygulama penceresi bulunursa owner olarak
        /// bağlanır; seçim listedeki ilk öğeyle başlar.
        /// </summary>
        public static FolderOption? Pick(string title, IReadOnlyList<FolderOption> options)
        {
            // The dialog is built before the owner search, so the search must exclude it by
            // reference; Application.Current is null when no WPF application object exists, and
            // then the dialog centers on screen.
            var dlg = new FolderPickDialog(title, options);

            var owner = System.Windows.Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsVisible && !ReferenceEquals(w, dlg));
            if (owner != null)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // ThemeManager.Register runs here and again in Loaded; a failure here is swallowed so
            // the dialog still opens.
            try { ThemeManager.Register(dlg); } catch { /* tema kaydı yapılamazsa sessizce geç */ }

            // The scope is disposed after ShowDialog returns, so ModalScope.IsOpen stays true for
            // exactly as long as the dialog blocks.
            using (ModalScope.Enter())
            {
                bool? ok = dlg.ShowDialog();
                // A null or false result, including closing by the header ✕, yields null even if
                // an item was highlighted.
                return ok == true ? dlg.Selected : null;
            }
        }

        public FolderPickDialog(string title, IReadOnlyList<FolderOption> options)
        {
            InitializeComponent();

            TitleText.Text = title ?? string.Empty;
            List.ItemsSource = options;
            // A null or empty list leaves nothing selected, so Save stays disabled until the user
            // picks an item.
            if (options != null && options.Count > 0)
                List.SelectedIndex = 0;

            UpdateOk();

            Loaded += (_, __) =>
            {
                try { ThemeManager.Register(this); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[FolderPickDialog] theme registration failed: {ex}"); }
            };
        }

        private void UpdateOk()
        {
            bool hasSelection = List.SelectedItem is FolderOption;
            OkBtn.IsEnabled = hasSelection;
            OkBtn.Opacity = hasSelection ? 1.0 : 0.45;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateOk();

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // DialogResult is set only when a FolderOption is selected; otherwise the window stays
            // open.
            Selected = List.SelectedItem as FolderOption;
            if (Selected != null)
                DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

        private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click commits only when the selection is a FolderOption, so a click on an
            // empty area does nothing.
            if (List.SelectedItem is FolderOption) OnOk(sender, e);
        }
    }
}
