// Aile puanlama widget'ı (1..5 yıldız). Hover ile önizler, tıklama Command'ı
// tetikler. 0 = henüz oylanmadı.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace SmartBrowse.UI.Views.Shared
{
    public partial class StarRating : UserControl
    {
        // ════════ Property: Command ════════
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            nameof(Command), typeof(ICommand), typeof(StarRating),
            new PropertyMetadata(null));

        // ════════ Property: Value (committed rating) ════════
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int), typeof(StarRating),
            new PropertyMetadata(0, OnValueChanged));

        /// <summary>
        /// The clicked star number is passed to Command as a string ("1" to "5"), and Execute runs
        /// only when CanExecute accepts that same string.
        /// </summary>
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        /// <summary>
        /// Setting Value repaints through OnValueChanged, but a click changes only the private
        /// _committed and never writes back to Value.
        /// </summary>
        public int Value
        {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        // ════════ Dahili ════════
        private Path[] _stars;
        /// <summary>
        /// _committed is the rating the stars return to when the mouse leaves; both Value changes
        /// and clicks set it.
        /// </summary>
        private int _committed = 0;

        public StarRating()
        {
            InitializeComponent();
            // The star paths exist only after InitializeComponent, and Paint returns early while
            // _stars is still null.
            _stars = new[] { S1, S2, S3, S4, S5 };
            // Paints again once the control is loaded into its visual tree, where TryFindResource
            // can also reach resources of its ancestors.
            Loaded += (_, __) => Paint(_committed);
        }

        /// <summary>
        /// For example, setting Value to 3 makes _committed 3 and fills the first three stars.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (StarRating)d;
            c._committed = (int)e.NewValue;
            c.Paint(c._committed);
        }

        // ════════ Hover / leave handlers ════════
        private void OnStarEnter(object sender, MouseEventArgs e)
        {
            // Hover only previews: entering the star tagged "4" fills stars one to four without
            // changing _committed.
            int n = TagOf(sender);
            Paint(n);
        }

        private void OnRootLeave(object sender, MouseEventArgs e)
        {
            // Fare çıktı → committed durumuna geri dön; tıklama atılmadıysa
            // hover'daki sahte yıldız parlak kalmaz.
            Paint(_committed);
        }

        private void OnStarClick(object sender, MouseButtonEventArgs e)
        {
            int n = TagOf(sender);
            // A missing or non-numeric Tag gives 0, so that click is ignored; values above 5 are
            // not rejected here.
            if (n < 1) return;
            _committed = n;
            Paint(n);
            if (Command != null && Command.CanExecute(n.ToString()))
                Command.Execute(n.ToString());
        }

        private static int TagOf(object sender)
        {
            return sender is FrameworkElement fe && int.TryParse(fe.Tag as string, out int n) ? n : 0;
        }

        // ════════ Boyama ════════
        // Dolu yıldız: RatingBrush → WarningBrush → Goldenrod; boş yıldız kenarı Text3Brush → Gray.
        private void Paint(int upTo)
        {
            if (_stars == null) return;

            var accent = TryFindResource("RatingBrush") as Brush
                      ?? TryFindResource("WarningBrush") as Brush
                      ?? Brushes.Goldenrod;
            var muted = TryFindResource("Text3Brush") as Brush ?? Brushes.Gray;

            for (int i = 0; i < _stars.Length; i++)
            {
                // Star i is filled when i < upTo, so upTo 0 leaves all five empty and any upTo of
                // 5 or more fills them all.
                bool filled = (i < upTo);
                // Empty stars get a transparent fill but keep the muted outline, so their shape
                // stays visible.
                _stars[i].Fill = filled ? accent : Brushes.Transparent;
                _stars[i].Stroke = filled ? accent : muted;
            }
        }
    }
}
