using System.Windows.Controls;
using SmartBrowse.UI.Views.Shared.Cloud;

namespace SmartBrowse.UI.Views.Publish
{
    /// <summary>
    /// The source step of the publish guide — choose a family already loaded into the active project,
    /// or open a publish draft the member saved earlier.
    /// </summary>
    public partial class PublishSourcePickerView : UserControl
    {
        public PublishSourcePickerView()
        {
            InitializeComponent();
            // Attached after InitializeComponent so the scope sees the fully built visual tree.
            CloudViewScope.Attach(this);
        }
    }
}
