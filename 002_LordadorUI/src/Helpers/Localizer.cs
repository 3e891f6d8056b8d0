using System.ComponentModel;

namespace Lordador.UI.Helpers
{
    /// <summary>
    /// Binding source for localized text: XAML binds "[key]" on <see cref="Instance"/> (see
    /// TrExtension), and every change of language raises PropertyChanged("Item[]") so those
    /// bindings read their text again.
    /// </summary>
    public sealed class Localizer : INotifyPropertyChanged
    {
        public static Localizer Instance { get; } = new Localizer();

        private Localizer() { }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The text of <paramref name="key"/> in the current language (the key itself when missing).</summary>
        public string this[string key] => LocalizationService.GetString(key);

        /// <summary>Tells indexer bindings that every text may have changed.</summary>
        internal void RaiseLanguageChanged() =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
