/*
 * Reusable header control with three object dependency properties (title, subtitle and actions)
 * that its XAML can show and callers can bind or fill with any content, including other elements.
 */
using System.Windows;
using System.Windows.Controls;

namespace SynthesisCockpit.Views.Shared
{
    public partial class SectionHeader : UserControl
    {
        /// <summary>
        /// Registered without metadata, so each of the three properties defaults to null until a
        /// value or binding is given.
        /// </summary>
        public static readonly DependencyProperty TitleContentProperty =
            DependencyProperty.Register(nameof(TitleContent), typeof(object), typeof(SectionHeader));
        public static readonly DependencyProperty SubtitleContentProperty =
            DependencyProperty.Register(nameof(SubtitleContent), typeof(object), typeof(SectionHeader));
        public static readonly DependencyProperty ActionsContentProperty =
            DependencyProperty.Register(nameof(ActionsContent), typeof(object), typeof(SectionHeader));
        public object TitleContent { get => GetValue(TitleContentProperty); set => SetValue(TitleContentProperty, value); }
        public object SubtitleContent { get => GetValue(SubtitleContentProperty); set => SetValue(SubtitleContentProperty, value); }
        public object ActionsContent { get => GetValue(ActionsContentProperty); set => SetValue(ActionsContentProperty, value); }
        public SectionHeader() => InitializeComponent();
    }
}
