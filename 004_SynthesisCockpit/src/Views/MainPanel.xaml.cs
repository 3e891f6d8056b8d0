/*
 * Keeps one main panel window for the whole process and toggles its visibility instead of
 * recreating it. ShowOrToggle builds and shows the panel on the first call, then alternates
 * between hiding it and showing and activating it. OnClosing turns every user close into a hide so
 * the stored instance survives. CloseInstance removes that handler before a real close, then
 * clears the instance, so the next ShowOrToggle builds a fresh panel.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Lordador.UI.Windows;
using SynthesisCockpit.Services;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Views
{
    public partial class MainPanel : ChromedWindowBase
    {
        private static MainPanel? _instance;

        /// <summary>
        /// The live MainPanel instance, or null if it hasn't been opened (or
        /// has been closed). Other windows use this to position themselves
        /// above the panel.
        /// </summary>
        public static Window? Current => _instance;

        public static void ShowOrToggle(IntPtr revitHandle)
        {
            if (_instance is null)
            {
                _instance = new MainPanel();
                // Setting the owner to a native handle through WindowInteropHelper keeps the panel
                // above that window and minimizes it along with it.
                new WindowInteropHelper(_instance).Owner = revitHandle;
                _instance.Show();
                return;
            }

            if (_instance.IsVisible)
            {
                _instance.Hide();
            }
            else
            {
                _instance.Show();
                _instance.Activate();
            }
        }

        public static void CloseInstance()
        {
            if (_instance is null) return;
            // This must come before Close(), because OnClosing cancels every close; with the
            // handler still attached, the window would only hide while the reference to it is
            // dropped.
            _instance.Closing -= OnClosing;
            _instance.Close();
            _instance = null;
        }

        private MainPanel() : base(width: 1400, height: 860, minWidth: 1100, minHeight: 640)
        {
            try
            {
                InitializeComponent();
                DataContext = new MainViewModel();
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "MainPanel InitializeComponent failed");
            }
            // This is subscribed outside the try, so closes are still turned into hides when
            // initialization threw.
            Closing += OnClosing;
        }

        /// <summary>
        /// The handler is static so CloseInstance can remove the same delegate; sender is the panel
        /// being closed.
        /// </summary>
        private static void OnClosing(object? sender, CancelEventArgs e)
        {
            // Hide instead of close so the same instance can be reopened.
            e.Cancel = true;
            ((Window)sender!).Hide();
        }

        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BellBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A backdrop click closes the flyout through the view model flag; nothing happens if
            // the DataContext is not a MainViewModel, for example after a failed construction.
            if (DataContext is MainViewModel vm) vm.IsBellOpen = false;
        }

        private void AccountBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MainViewModel vm) vm.IsAccountOpen = false;
        }
    }
}
