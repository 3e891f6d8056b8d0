namespace Lordador.UI.Helpers
{
    /// <summary>One language the user can pick in a settings combo box.</summary>
    public sealed class LanguageOption
    {
        public LanguageOption(string code, string displayName)
        {
            Code = code;
            DisplayName = displayName;
        }

        /// <summary>Two-letter language code, e.g. "en" or "fr".</summary>
        public string Code { get; }

        /// <summary>Name of the language in that language, e.g. "Français".</summary>
        public string DisplayName { get; }
    }
}
