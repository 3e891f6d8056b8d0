using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SmartBrowse.UI.Views;

namespace SmartBrowse.Infrastructure;

/// <summary>
/// Tracks open browser windows so they can be closed together.
/// </summary>
internal static class BrowserWindowManager
{
    private static readonly List<Window> _windows = new();
    // Reference-counted: while any suppression is held, CloseAll and
    // CloseInternalFamilies do nothing.
    private static int _suppressDepth;
    /// <summary>
    /// Counts nested holders, so suppression lasts until every holder has disposed.
    /// </summary>
    internal static bool IsAutoCloseSuppressed => _suppressDepth > 0;

    /// <summary>Fired after the organisation library changes.</summary>
    internal static event Action? OrgLibraryChanged;

    internal static void NotifyOrgLibraryChanged()
    {
        OrgLibraryChanged?.Invoke();
    }

    internal static void Register(Window window)
    {
        _windows.Add(window);
        // Removing on Closed keeps the list to open windows only.
        window.Closed += (_, _) => _windows.Remove(window);
    }

    internal static Window? GetActive()
    {
        return _windows.FirstOrDefault(static w => w.IsActive);
    }

    /// <summary>
    /// Minimizes every open browser window and returns a disposable that
    /// restores the exact prior state.
    /// </summary>
    internal static IDisposable MinimizeForPlacement()
    {
        var restore = new List<KeyValuePair<Window, WindowState>>();
        // Iterates a snapshot because closing or state changes can raise Closed, which edits
        // _windows.
        foreach (var w in _windows.ToList())
        {
            try
            {
                // Windows already minimized are not recorded, so disposal never un-minimizes a
                // window the designer minimized.
                if (w.WindowState == WindowState.Minimized)
                    continue; // already minimized — leave it
                restore.Add(new KeyValuePair<Window, WindowState>(w, w.WindowState));
                w.WindowState = WindowState.Minimized;
            }
            catch { }
        }
        return new WindowStateRestorer(restore);
    }

    private sealed class WindowStateRestorer : IDisposable
    {
        private readonly List<KeyValuePair<Window, WindowState>> _restore;
        private bool _disposed;

        public WindowStateRestorer(List<KeyValuePair<Window, WindowState>> restore)
        {
            _restore = restore;
        }

        public void Dispose()
        {
            // Idempotent: a second Dispose does not reapply states the designer may since have
            // changed.
            if (_disposed) return;
            _disposed = true;
            foreach (var kv in _restore)
            {
                // The window may have closed in the meantime; the error is swallowed so the rest
                // are still restored.
                try { kv.Key.WindowState = kv.Value; }
                catch { }
            }
        }
    }

    /// <summary>
    /// Defers auto-close, re-entrancy-aware (only the last release lifts the
    /// suppression). Dispose in a finally.
    /// </summary>
    internal static IDisposable SuppressAutoClose()
    {
        _suppressDepth++;
        return new Suppressor();
    }

    private sealed class Suppressor : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Guarded so the counter cannot go negative.
            if (_suppressDepth > 0) _suppressDepth--;
        }
    }

    internal static void CloseAll()
    {
        // Ignored while suppressed, not queued; the caller must close again after release if
        // needed.
        if (_suppressDepth > 0) return;
        foreach (var w in _windows.ToList())
        {
            // AllowClose must be set before Close, presumably so the base window does not cancel
            // the close.
            if (w is BrowserWindowBase b) b.AllowClose = true;
            w.Close();
        }
    }

    /// <summary>
    /// Closes only the Internal Families window.
    /// </summary>
    internal static void CloseInternalFamilies()
    {
        // Same suppression rule as CloseAll.
        if (_suppressDepth > 0) return;
        foreach (var w in _windows.ToList())
        {
            if (w is UI.Views.InternalFamilies.InternalFamiliesWindow internalWindow)
            {
                if (internalWindow is BrowserWindowBase b) b.AllowClose = true;
                internalWindow.Close();
            }
        }
    }
}
