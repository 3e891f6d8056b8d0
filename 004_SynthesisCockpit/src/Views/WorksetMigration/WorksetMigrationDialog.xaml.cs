/*
 * Themed workset migration window that can be dragged by its title bar and closes itself with a
 * true result when its WorksetMigrationViewModel raises RequestClose.
 */
using SynthesisCockpit.Helpers;
using SynthesisCockpit.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;

namespace SynthesisCockpit.Views.WorksetMigration
{
    public partial class WorksetMigrationDialog : Window
    {
        public WorksetMigrationDialog()
        {
            InitializeComponent();
            ThemeScope.Attach(this);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // The view model is read only after the content has rendered, so DataContext must be
            // set by then. Any other DataContext type leaves no close hook.
            if (DataContext is WorksetMigrationViewModel vm)
            {
                vm.RequestClose += () =>
                {
                    DialogResult = true;
                    Close();
                };
            }
        }
    }
}
