/*
 * Journal calendar control whose code-behind only loads its XAML and then attaches the shared
 * theme scope.
 */
using SynthesisCockpit.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace SynthesisCockpit.Views.Shared
{
    /// <summary>
    /// Calendrier du journal.
    /// </summary>
    public partial class JournalCalendar : UserControl
    {
        public JournalCalendar()
        {
            InitializeComponent();
            ThemeScope.Attach(this);
        }
    }
}
