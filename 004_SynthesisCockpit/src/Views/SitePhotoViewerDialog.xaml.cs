/*
 * Shows a SitePhotoViewerViewModel in a window: it becomes the DataContext, Start runs once the
 * window has loaded and Stop once it has closed. Escape closes; Left and Right run the previous or
 * next command.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Views
{
    /// <summary>Full-size viewer of a site check's photos; arrows and Escape are handled here.</summary>
    public partial class SitePhotoViewerDialog : Window
    {
        private readonly SitePhotoViewerViewModel _vm;

        public SitePhotoViewerDialog(SitePhotoViewerViewModel vm)
        {
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
            InitializeComponent();
            ThemeScope.Attach(this);
            DataContext = vm;
            Loaded += (_, __) => _vm.Start();
            Closed += (_, __) => _vm.Stop();
            KeyDown += OnKeyDown;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // CanExecute is asked first, so an arrow press is ignored whenever the command says it
            // cannot run.
            if (e.Key == Key.Escape) Close();
            else if (e.Key == Key.Left && _vm.PreviousCommand.CanExecute(null)) _vm.PreviousCommand.Execute(null);
            else if (e.Key == Key.Right && _vm.NextCommand.CanExecute(null)) _vm.NextCommand.Execute(null);
        }
    }
}
