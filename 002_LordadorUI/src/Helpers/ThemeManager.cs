using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace Lordador.UI.Helpers
{
    /// <summary>
    /// Lordador.UI Token Engine — the single entry point for switching the whole
    /// application between the dark and light themes.
    ///
    /// Each WPF root (window / popup / content control) can carry its own resources.
    /// <see cref="ThemeManager"/> keeps that set in <b>lockstep</b> by operating on the
    /// merged dictionary of every root it has been <see cref="Register"/>ed:
    ///
    ///  <code>
    ///   ThemeManager.Register(root);          // enlist a root + apply the persisted theme
    ///   ThemeManager.SetTheme(ThemeMode.X);   // replace the theme-tokens of ALL roots
    ///  </code>
    ///
    /// Switching is a <b>resource-level</b> swap — exactly one
    /// <c>ResourceDictionary</c> carrying the active mode's token values is merged
    /// into each root's <c>Resources.MergedDictionaries</c>.  Because every
    /// DynamicResource in the controls resolves up the visual tree, the swap
    /// propagates to every element without re-instantiating any view.
    ///
    /// DATA SAFETY: this class only ever swaps a resource dictionary.
    ///
    /// <para>
    /// Light is used when no theme has been persisted yet.
    /// </para>
    /// </summary>
    public static class ThemeManager
    {
        // Per-assembly token sources: a host registers its pack URIs via
        // SetTokenSources(); roots whose assembly never registered use the
        // default packs below.
        private sealed class TokenSources
        {
            /// <summary>
            /// Null only until SetTokenSources fills it; each SetTokenSources call seeds both
            /// fields with the default packs first, so ApplyTo always finds a URI to load.
            /// </summary>
            public string Dark;
            public string Light;
        }

        /// <summary>
        /// Keyed by the assembly that declares a root's type, so two hosts in one process can each
        /// ship their own token packs. Guarded by _gate, because SetTokenSources and SourcesFor may
        /// run on different dispatchers.
        /// </summary>
        private static readonly Dictionary<Assembly, TokenSources> _sourcesByAssembly =
            new Dictionary<Assembly, TokenSources>();

        // Default token packs of this library, used for any unregistered root.
        private const string DefaultDarkSource  = "/Lordador.UI;component/Themes/Tokens.Dark.xaml";
        private const string DefaultLightSource = "/Lordador.UI;component/Themes/Tokens.Light.xaml";

        // Settings key in the shared per-user UI settings store
        // (UiSettingsStore — %APPDATA%\Lordador\ui-settings.json).
        private const string ThemeKey = "theme";

        // Tracked roots as weak references — an enlisted window that is closed must
        // not be kept alive by the engine. Dead references are purged on the fly.
        private static readonly object _gate = new object();
        /// <summary>
        /// Only reachable under _gate. ApplyToAll copies it before applying, so ApplyTo never runs
        /// while the lock is held.
        /// </summary>
        private static readonly List<WeakReference<FrameworkElement>> _roots =
            new List<WeakReference<FrameworkElement>>();

        // The theme-tokens dictionary currently merged into each root, so the next
        // swap can find and remove exactly it (a ConditionalWeakTable, which does
        // not retain its keys).
        private static readonly ConditionalWeakTable<FrameworkElement, ResourceDictionary> _overrides =
            new ConditionalWeakTable<FrameworkElement, ResourceDictionary>();

        /// <summary>
        /// Null means not loaded yet. It is filled lazily from the settings store and set again by
        /// every switch that changes the mode.
        /// </summary>
        private static ThemeMode? _current;

        /// <summary>
        /// Raised after every theme switch that changed the mode — even when no
        /// root is registered.
        /// </summary>
        public static event EventHandler ThemeChanged;

        /// <summary>Currently active theme (the persisted value on first call, Light when none).</summary>
        public static ThemeMode CurrentTheme
        {
            get
            {
                // The first read goes to the settings file. After that, switches made by another
                // process are not picked up here.
                if (_current == null) _current = LoadPersisted();
                return _current.Value;
            }
        }

        /// <summary>
        /// Registers a root for lockstep theme switching: prunes stale references,
        /// enlists the root, and applies the current theme to it.
        /// Calls against a root must be made on that root's dispatcher.
        /// </summary>
        public static void Register(FrameworkElement root)
        {
            if (root == null) return;
            lock (_gate)
            {
                // Closed roots are pruned on each Register, so the list stays bounded even when
                // ApplyToAll never runs.
                _roots.RemoveAll(wr =>
                {
                    FrameworkElement e;
                    return !wr.TryGetTarget(out e);
                });

                _roots.Add(new WeakReference<FrameworkElement>(root));
            }
            // Applied outside the lock: ApplyTo touches the root's resources and has to run on
            // that root's dispatcher.
            ApplyTo(root, CurrentTheme);
        }

        /// <summary>
        /// Sets the active theme for every enlisted root and saves it for the user.
        /// </summary>
        public static void SetTheme(ThemeMode mode)
        {
            // Compared before persisting, so that an unchanged mode still gets written through but
            // does no swap and raises no ThemeChanged.
            bool changed = CurrentTheme != mode;
            Persist(mode);
            // ApplyToAll also updates _current. When nothing changed, _current already equals
            // mode.
            if (changed) ApplyToAll(mode);
        }

        /// <summary>
        /// Flips between the two modes. When nothing has been saved yet, this picks Dark, because
        /// the current theme defaults to Light.
        /// </summary>
        public static void ToggleTheme() =>
            SetTheme(CurrentTheme == ThemeMode.Dark ? ThemeMode.Light : ThemeMode.Dark);

        /// <summary>
        /// Registers the Dark and Light token-pack URIs of the CALLING assembly.
        /// Blank arguments leave the corresponding default pack in place.
        /// </summary>
        public static void SetTokenSources(string darkPackUri, string lightPackUri)
        {
            // This has to be the first call here: it identifies the assembly that called
            // SetTokenSources. That assembly must declare the root types it themes.
            Assembly asm = Assembly.GetCallingAssembly();
            if (asm == null) return;
            lock (_gate)
            {
                TokenSources src;
                if (!_sourcesByAssembly.TryGetValue(asm, out src))
                {
                    // A first registration starts from the default packs, so a blank argument
                    // keeps the default for that mode.
                    src = new TokenSources { Dark = DefaultDarkSource, Light = DefaultLightSource };
                    _sourcesByAssembly[asm] = src;
                }
                if (!string.IsNullOrWhiteSpace(darkPackUri))  src.Dark = darkPackUri;
                if (!string.IsNullOrWhiteSpace(lightPackUri)) src.Light = lightPackUri;
            }
        }

        /// <summary>
        /// Resolves a root's token sources: the registration of the assembly that
        /// declares the root's type wins, otherwise the default packs.
        /// </summary>
        private static TokenSources SourcesFor(FrameworkElement root)
        {
            // This uses the root's runtime type, so a subclass declared in another assembly picks
            // up that assembly's packs, not those of its base class.
            Assembly asm = root?.GetType().Assembly;
            if (asm != null)
            {
                lock (_gate)
                {
                    TokenSources src;
                    if (_sourcesByAssembly.TryGetValue(asm, out src)) return src;
                }
            }
            // A fresh object on every miss, so callers never change the shared defaults.
            return new TokenSources { Dark = DefaultDarkSource, Light = DefaultLightSource };
        }

        private static void ApplyToAll(ThemeMode mode)
        {
            // Set before applying, so a ThemeChanged handler, or a Register call made during the
            // loop, sees the new mode.
            _current = mode;

            // 1) Every enlisted root swaps in lockstep.
            List<WeakReference<FrameworkElement>> snapshot;
            lock (_gate)
            {
                // Pruned under the lock and then copied, so ApplyTo can run without the lock. A
                // root registered during the loop is skipped, but it already got the theme from
                // Register.
                _roots.RemoveAll(wr =>
                {
                    FrameworkElement e;
                    return !wr.TryGetTarget(out e);
                });
                snapshot = new List<WeakReference<FrameworkElement>>(_roots);
            }
            foreach (var wr in snapshot)
            {
                FrameworkElement root;
                // A root can be collected between the copy and this call, so the reference is
                // checked again here.
                if (wr.TryGetTarget(out root)) ApplyTo(root, mode);
            }

            // 2) Notify subscribers.
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Swaps exactly one theme dictionary into the root. It is the only writer of _overrides,
        /// and it never throws: any failure is traced and the root keeps its old pack.
        /// </summary>
        private static void ApplyTo(FrameworkElement root, ThemeMode mode)
        {
            try
            {
                TokenSources src = SourcesFor(root);
                string uri = mode == ThemeMode.Light ? src.Light : src.Dark;

                // Setting Source loads the pack right away. A bad URI throws here, before the old
                // pack is removed, so the root keeps its current tokens.
                var next = new ResourceDictionary
                {
                    Source = new Uri(uri, UriKind.RelativeOrAbsolute)
                };

                var merged = root.Resources.MergedDictionaries;

                ResourceDictionary previous;
                // Only the dictionary this class added is removed. If the host already dropped it
                // from the merged collection, no other dictionary is touched.
                if (_overrides.TryGetValue(root, out previous) && merged.Contains(previous))
                    merged.Remove(previous);

                // Append so the theme pack wins over dictionaries merged earlier.
                merged.Add(next);
                // Stores the new dictionary so that the next swap removes it. Without this, packs
                // would pile up in the merged dictionaries.
                _overrides.AddOrUpdate(root, next);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[Lordador.UI] ThemeManager.ApplyTo failed: {ex}");
            }
        }

        private static ThemeMode LoadPersisted()
        {
            // Shared per-user settings — one theme applies across every process.
            string v = UiSettingsStore.Get(ThemeKey);
            // Only "dark", in any letter case, selects Dark. A missing, empty or unknown value
            // falls back to Light.
            return string.Equals(v, "dark", StringComparison.OrdinalIgnoreCase)
                ? ThemeMode.Dark : ThemeMode.Light;
        }

        /// <summary>
        /// Writes lowercase values that LoadPersisted reads back in any case.
        /// </summary>
        private static void Persist(ThemeMode mode) =>
            UiSettingsStore.Set(ThemeKey, mode == ThemeMode.Light ? "light" : "dark");
    }
}
