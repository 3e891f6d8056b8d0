/*
 * Gives a modal delete confirmation its yes/no answer: the delete button sets DialogResult true
 * and cancel sets it false, and the caller reads that value as the result of ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartBrowse.Views.Dialogs
{
    /// <summary>
    /// Interakční logika pro DeleteConfirmationDialog.xaml
    /// </summary>
    public partial class DeleteConfirmationDialog : Window
    {
        public DeleteConfirmationDialog()
        {
            InitializeComponent();
        }

        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user move the window by dragging with the left button anywhere the press is
            // not handled first.
            this.DragMove();
        }
    }
}
