/*
 * Keeps at most one non-modal models window, bound to the cloud project that was current when the
 * window opened. ShowOrActivate does nothing but log when no project is loaded. It raises the
 * existing window if that window is for the same project, and closes it and builds a new one if
 * the project differs. The new window is owned by the visible main panel, or otherwise by the host
 * main window handle; then its view model is attached, the window is shown and a refresh is
 * started. Closing disposes the view model, and Closed unhooks the close request and clears the
 * shared slot.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Lordador.UI.Windows;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Views
{
    /// <summary>
    /// Detached, non-modal window listing the models of the current project.
    /// </summary>
    public partial class ProjectModelsWindow : ChromedWindowBase
    {
        private static ProjectModelsWindow? _instance;

        /// <summary>Open (or raise) the single shared window for the current project.</summary>
        public static void ShowOrActivate()
        {
            try
            {
                var projectId = CloudSession.CurrentProjectId;
                if (string.IsNullOrEmpty(projectId))
                {
                    LogService.Warning("Maquettes du projet: no cloud project loaded — window not opened");
                    return;
                }

                if (_instance != null)
                {
                    // Project ids that differ only in letter case count as the same project, so
                    // the window is reused.
                    if (string.Equals(_instance._projectId, projectId, StringComparison.OrdinalIgnoreCase))
                    {
                        // A minimized window is restored first so that Activate brings it into
                        // view.
                        if (_instance.WindowState == WindowState.Minimized)
                            _instance.WindowState = WindowState.Normal;
                        _instance.Activate();
                        return;
                    }
                    // Project changed while the window is open: rebuild for the new project.
                    _instance.Close();
                }

                // The old window has been closed by this point, and its OnClosed has already
                // cleared _instance, which is set again below.
                var projectName = MainViewModel.Instance?.CurrentProjectName ?? "";
                var vm = new ProjectModelsViewModel(projectId, projectName);
                var win = new ProjectModelsWindow(vm, projectId);

                // If the panel is hidden and no host handle is known, the window opens with no
                // owner and the default startup location.
                var main = MainPanel.Current;
                if (main is not null && main.IsVisible)
                {
                    win.Owner = main;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else if (RevitContextService.MainWindowHandle != IntPtr.Zero)
                {
                    new WindowInteropHelper(win).Owner = RevitContextService.MainWindowHandle;
                    win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // _instance is set before Attach and Show, so a ShowOrActivate call made during
                // them finds this window instead of building another one.
                _instance = win;
                vm.Attach();
                win.Show();
                // The refresh is started without being awaited, so ShowOrActivate returns as soon
                // as the window is shown.
                vm.RefreshAsync();
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "Maquettes du projet: window failed to open");
            }
        }

        private readonly ProjectModelsViewModel _vm;
        private readonly string _projectId;

        internal ProjectModelsWindow(ProjectModelsViewModel vm, string projectId)
            : base(width: 1180, height: 720, minWidth: 960, minHeight: 560)
        {
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
            _projectId = projectId;
            InitializeComponent();
            DataContext = vm;
            // A delegate is used so the native handle is read when the view model asks for it,
            // once the window has been created, rather than during construction.
            vm.OwnerHandle = () => new WindowInteropHelper(this).Handle;
            vm.CloseRequested += OnCloseRequested;
            Closing += OnClosing;
            // Each activation starts a new document check and discards the returned task.
            Activated += (_, __) => _ = _vm.CheckDocumentAsync();
            Closed += OnClosed;
        }

        private void OnCloseRequested(object? sender, EventArgs e)
        {
            // The close is deferred to a later dispatcher pass so the view model's event raise
            // finishes first; the IsLoaded check skips windows that are no longer loaded.
            Dispatcher.BeginInvoke(new Action(() => { if (IsLoaded) Close(); }));
        }

        /// <summary>
        /// The view model is disposed while closing, before Closed unhooks the close request.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e) => _vm.Dispose();

        private void OnClosed(object? sender, EventArgs e)
        {
            _vm.CloseRequested -= OnCloseRequested;
            // The slot is cleared only if it still refers to this window, so a newer window stored
            // there is never dropped.
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        /// <summary>Keep the header's right inset aligned with the rows' scrollbar.</summary>
        private void RowsScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (!(sender is ScrollViewer sv)) return;
            // The inset is the scrollbar width: ActualWidth 1000 and ViewportWidth 983 give a 17
            // right margin, and no vertical scrollbar gives 0; Max keeps the margin from going
            // negative.
            var inset = Math.Max(0, sv.ActualWidth - sv.ViewportWidth);
            HeaderGrid.Margin = new Thickness(0, 0, inset, 0);
        }
    }
}
