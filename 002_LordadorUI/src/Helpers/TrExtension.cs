using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Lordador.UI.Helpers
{
    /// <summary>
    /// Markup extension that binds a localized string by key, so the text follows
    /// language changes. Falls back to the current value when no binding can be provided.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    public sealed class TrExtension : MarkupExtension
    {
        /// <summary>
        /// The key is used inside an indexer path, "[key]", on Localizer.Instance.
        /// </summary>
        public TrExtension(string key)
        {
            Key = key;
        }

        public string Key { get; }

        /// <summary>Optional converter applied to the localized string.</summary>
        public IValueConverter Converter { get; set; }

        /// <summary>
        /// Returns a binding, so the text follows language changes. If the binding cannot be
        /// provided, a fixed string is returned instead.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                // Indexer binding: the text updates when Localizer raises change notification for
                // its indexer.
                var binding = new Binding("[" + Key + "]")
                {
                    Source = Localizer.Instance,
                    Mode = BindingMode.OneWay,
                    Converter = Converter
                };
                return binding.ProvideValue(serviceProvider);
            }
            catch
            {
                // This fallback runs once and does not follow later language changes. The
                // converter gets typeof(object) and no parameter.
                string text = Localizer.Instance[Key];
                return Converter != null
                    ? Converter.Convert(text, typeof(object), null, CultureInfo.CurrentUICulture)
                    : text;
            }
        }
    }
}
