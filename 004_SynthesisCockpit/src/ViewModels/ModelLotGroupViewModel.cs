/*
 * Holds one lot's header data (code, title, two brushes and an untracked flag) together with an
 * observable list of the row view models shown under that header.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>A lot header row plus its members.</summary>
    public sealed class ModelLotGroupViewModel
    {
        public string     LotCode      { get; set; }
        public string     Title        { get; set; }
        public Brush      LotBrush     { get; set; }
        public Brush      LotSoftBrush { get; set; }
        public bool       IsUntrackedGroup { get; set; }
        public ObservableCollection<ModelRowViewModel> Rows { get; } = new ObservableCollection<ModelRowViewModel>();
    }
}
