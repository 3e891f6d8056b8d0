/*
 * Gives a modal purge-unused confirmation its yes/no answer: the purge button sets DialogResult
 * true and cancel sets it false, which ends ShowDialog with that value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartBrowse.Views.Dialogs
{
    /// <summary>
    /// Interakční logika pro PurgeUnusedDialog.xaml
    /// </summary>
    public partial class PurgeUnusedDialog : Window
    {
        public PurgeUnusedDialog()
        {
            InitializeComponent();
        }

        private void PurgeBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Moves the window when the user drags with the left button on any area that leaves
            // the press unhandled.
            this.DragMove();
        }
    }
}
