using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.UI.Logic.Showcase;
using SmartBrowse.UI.ViewModels.OrgShowcase;

namespace SmartBrowse.UI.Views.OrgShowcase
{
    /// <summary>
    /// The showcase's single-instance seam: owns the one modeless window and spares callers
    /// any window coupling.
    /// </summary>
    internal static class OrgShowcaseHost
    {
        private static OrgShowcaseWindow? _instance;

        public static bool IsOpen => _instance is not null;

        /// <summary>
        /// The showcase's current window, or null when closed.
        /// </summary>
        public static Window? Current => _instance;

        /// <summary>
        /// Raised when the showcase window asks for sign-in; carries that window so the
        /// listener can own its sign-in prompt by it.
        /// </summary>
        public static event Action<Window?>? SignInRequested;

        /// <summary>Opens the showcase (owned by the given window, else by the host's main window) or updates and activates the existing one.</summary>
        public static void ShowOrUpdate(Window? ownerOrNull, OrgShowcaseState state)
        {
            // An existing window is reused and given the new state instead of opening a second
            // showcase.
            if (_instance is not null)
            {
                try
                {
                    _instance.ViewModel.Update(state);
                    if (!_instance.IsVisible) _instance.Show();
                    if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
                    _instance.Activate();
                    return;
                }
                catch (Exception ex)
                {
                    // Any failure while reusing the window discards it, and the code below builds
                    // a replacement from the same state.
                    Log.Warning(ex, "Updating the Organisation showcase failed; recreating it");
                    // fall through: tear the stale instance down and open a fresh one
                    CloseInstance();
                }
            }

            OrgShowcaseWindow? window = null;
            try
            {
                window = new OrgShowcaseWindow(new OrgShowcaseViewModel(state));
                if (ownerOrNull is not null) window.Owner = ownerOrNull;
                else
                {
                    // Without an explicit owner, the process main window (the host) owns the
                    // showcase when it has a handle; a zero handle leaves it unowned.
                    var handle = Process.GetCurrentProcess().MainWindowHandle;
                    if (handle != IntPtr.Zero) new WindowInteropHelper(window).Owner = handle;
                }
                window.Closed += OnClosed;
                window.SignInRequested += OnSignInRequested;
                // Published before Show so a re-entrant call during showing finds this instance
                // rather than creating another.
                _instance = window;
                BrowserWindowManager.Register(window);
                window.Show();
            }
            catch (Exception ex)
            {
                // A failure after publication must not leave _instance wired to a window
                // that never showed; clear the partial state.
                if (ReferenceEquals(_instance, window)) _instance = null;
                if (window is not null)
                {
                    Detach(window);
                    try { window.Close(); }
                    catch (Exception ex2) { Serilog.Log.Debug(ex2, "Organisation showcase cleanup close failed"); }
                }
                Log.Error(ex, "Opening the Organisation showcase failed");
                throw;
            }
        }

        public static void CloseInstance()
        {
            // The slot is cleared before Close so the Closed handler and any re-entrant
            // ShowOrUpdate see no instance.
            OrgShowcaseWindow? window = _instance;
            if (window is null) return;
            _instance = null;
            try
            {
                Detach(window);
                window.Close();
            }
            catch (Exception ex) { Serilog.Log.Debug(ex, "Organisation showcase close failed"); }
        }

        private static void OnSignInRequested(object? sender, EventArgs e)
        {
            // Handler exceptions are logged here so they do not propagate from the window's event.
            try { SignInRequested?.Invoke(sender as Window); }
            catch (Exception ex) { Log.Error(ex, "Organisation showcase sign-in handler failed"); }
        }

        private static void OnClosed(object? sender, EventArgs e)
        {
            Detach(sender as OrgShowcaseWindow);
            // The slot is cleared only when it still points at this window, so a late Closed from
            // a replaced window cannot clear the new one.
            if (ReferenceEquals(_instance, sender)) _instance = null;
        }

        private static void Detach(OrgShowcaseWindow? window)
        {
            if (window is null) return;
            // Removing handlers on a window that never had them is harmless, so Detach can run on
            // any path, including partial setup.
            window.Closed -= OnClosed;
            window.SignInRequested -= OnSignInRequested;
        }
    }
}
