using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Lordador.UI.Helpers
{
    /// <summary>
    /// The suite's string tables: one table per language, embedded in this assembly as
    /// Localization/Strings.&lt;code&gt;.json (a flat JSON object of key → text).
    ///
    /// The language is chosen once by <see cref="Initialize"/> (the user's saved choice, else
    /// Revit's language, else English) and switched by <see cref="Apply"/>, which saves the
    /// choice in the shared per-user settings (UiSettingsStore key "language"), raises
    /// <see cref="CultureChanged"/> and refreshes every <see cref="Localizer"/> binding.
    /// </summary>
    public static class LocalizationService
    {
        /// <summary>Code of the language whose table backs any key missing from the current one.</summary>
        private const string FallbackCode = "en";

        /// <summary>Settings key in UiSettingsStore (%APPDATA%\Lordador\ui-settings.json).</summary>
        private const string LanguageKey = "language";

        private static readonly object _gate = new object();

        private static readonly LanguageOption[] _languages =
        {
            new LanguageOption("en", "English"),
            new LanguageOption("fr", "Français")
        };

        /// <summary>Start of Revit's LanguageType names → code of the table they use.</summary>
        private static readonly KeyValuePair<string, string>[] _revitNames =
        {
            new KeyValuePair<string, string>("English", "en"),
            new KeyValuePair<string, string>("French", "fr")
        };

        /// <summary>Loaded tables by language code; a table is read once, on first use.</summary>
        private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> _tables =
            new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Null until Initialize (or the first lookup) picks a language.</summary>
        private static volatile string _currentCode;

        /// <summary>Raised after the language changed (never when Apply picks the current one).</summary>
        public static event EventHandler CultureChanged;

        /// <summary>The languages that have a string table, for the settings combo boxes.</summary>
        public static IReadOnlyList<LanguageOption> AvailableLanguages => _languages;

        /// <summary>
        /// Picks the language: the user's saved choice wins, then <paramref name="language"/>
        /// (Revit's LanguageType name such as "English_USA" or "French", or a culture code), then the
        /// thread's UI culture, then English. A repeated call without a language keeps the language
        /// already chosen.
        /// </summary>
        public static void Initialize(string language = null)
        {
            if (_currentCode != null && string.IsNullOrWhiteSpace(language)) return;

            string code = ToAvailableCode(SafeGetSaved())
                          ?? ToAvailableCode(language)
                          ?? ToAvailableCode(CultureInfo.CurrentUICulture.Name)
                          ?? FallbackCode;
            Switch(code, persist: false);
        }

        /// <summary>
        /// Text of <paramref name="key"/> in the current language, else in English; the key itself
        /// when no table has it.
        /// </summary>
        public static string GetString(string key)
        {
            if (string.IsNullOrEmpty(key)) return key ?? string.Empty;
            string text;
            if (TableFor(CurrentCodeOrInit()).TryGetValue(key, out text)) return text;
            if (TableFor(FallbackCode).TryGetValue(key, out text)) return text;
            return key;
        }

        /// <summary>The current language as one of <see cref="AvailableLanguages"/>.</summary>
        public static LanguageOption GetCurrentLanguage()
        {
            string code = CurrentCodeOrInit();
            return _languages.First(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Two-letter code of the current language.</summary>
        public static string GetCurrentCode() => CurrentCodeOrInit();

        /// <summary>
        /// Switches to the language <paramref name="code"/> and saves it as the user's choice.
        /// A code with no table is ignored.
        /// </summary>
        public static void Apply(string code)
        {
            string available = ToAvailableCode(code);
            if (available == null) return;
            Switch(available, persist: true);
        }

        private static string CurrentCodeOrInit()
        {
            if (_currentCode == null) Initialize();
            return _currentCode;
        }

        private static void Switch(string code, bool persist)
        {
            bool changed;
            lock (_gate)
            {
                changed = !string.Equals(_currentCode, code, StringComparison.OrdinalIgnoreCase);
                _currentCode = code;
            }

            if (persist)
            {
                try { UiSettingsStore.Set(LanguageKey, code); }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[Lordador.UI] Saving the language failed: {ex}");
                }
            }

            if (!changed) return;

            // Number and date texts read CurrentUICulture, so it follows the language too; a
            // culture already in that language (e.g. en-GB for "en") is kept.
            try
            {
                if (!string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, code, StringComparison.OrdinalIgnoreCase))
                    CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(code);
            }
            catch (CultureNotFoundException) { }

            Localizer.Instance.RaiseLanguageChanged();
            CultureChanged?.Invoke(null, EventArgs.Empty);
        }

        private static string SafeGetSaved()
        {
            try { return UiSettingsStore.Get(LanguageKey); }
            catch { return null; }
        }

        /// <summary>
        /// Maps a language name or code ("French", "English_USA", "fr-FR", "fr") to the code of an
        /// available table; null when none matches.
        /// </summary>
        private static string ToAvailableCode(string language)
        {
            if (string.IsNullOrWhiteSpace(language)) return null;
            string s = language.Trim();

            // Revit LanguageType names: English_USA, English_GB, French, German, …
            foreach (var pair in _revitNames)
                if (s.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase)) return pair.Value;

            // Culture codes: "fr", "fr-FR", "en_US".
            string twoLetter = s.Replace('_', '-').Split('-')[0];
            return _languages.FirstOrDefault(l => string.Equals(l.Code, twoLetter, StringComparison.OrdinalIgnoreCase))?.Code;
        }

        private static IReadOnlyDictionary<string, string> TableFor(string code)
        {
            lock (_gate)
            {
                IReadOnlyDictionary<string, string> table;
                if (!_tables.TryGetValue(code, out table))
                {
                    table = LoadTable(code);
                    _tables[code] = table;
                }
                return table;
            }
        }

        private static IReadOnlyDictionary<string, string> LoadTable(string code)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var asm = typeof(LocalizationService).Assembly;
                using (Stream stream = asm.GetManifestResourceStream("Lordador.UI.Localization.Strings." + code + ".json"))
                {
                    if (stream == null) return map;
                    using (var doc = JsonDocument.Parse(stream))
                    {
                        foreach (var p in doc.RootElement.EnumerateObject())
                            if (p.Value.ValueKind == JsonValueKind.String)
                                map[p.Name] = p.Value.GetString();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[Lordador.UI] Loading the {code} string table failed: {ex}");
            }
            return map;
        }
    }
}
