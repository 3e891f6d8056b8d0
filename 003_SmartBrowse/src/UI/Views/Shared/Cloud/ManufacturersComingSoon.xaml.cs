/*
 * Manufacturers placeholder view with the shared font and theme setup; its contact button opens
 * the site's collaborate section through the default shell handler.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.Shared.Cloud;

public partial class ManufacturersComingSoon : UserControl
{
    public ManufacturersComingSoon()
    {
        InitializeComponent();
        SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "FontSans");
        CloudViewScope.Attach(this);
    }

    private void OnContactClick(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Lordador.UI.Helpers.SiteLinks.For("/manufacturers#collaborate")) { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            // Launch failures are only logged as warnings, so the view stays usable.
            Serilog.Log.Warning(ex, "Manufacturers coming-soon: could not open the contact page");
        }
    }
}
