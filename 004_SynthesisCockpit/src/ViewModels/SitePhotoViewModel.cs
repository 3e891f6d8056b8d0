using System.Windows.Media;
using SynthesisCockpit.Helpers;
using ViewModelBase = Lordador.UI.Helpers.ViewModelBase;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// One tile in the Site-tab photo gallery. The network bytes are NOT stored on the
    /// model — <see cref="SitePhotoLoader"/> downloads the thumb (grid) or the full
    /// original (viewer) on demand and caches the decoded <see cref="ImageSource"/>.
    /// </summary>
    public sealed class SitePhotoViewModel : ViewModelBase
    {
        public SitePhotoViewModel(string originalKey, string thumbKey, int index)
        {
            OriginalKey = originalKey;
            // Whitespace thumb keys become null, so DisplayKey falls back to the original and
            // HasThumb reads false.
            ThumbKey = string.IsNullOrWhiteSpace(thumbKey) ? null : thumbKey;
            Index = index;
        }

        /// <summary>Storage key of the full original photo — the viewer's download source.</summary>
        public string OriginalKey { get; }

        /// <summary>
        /// Storage key of the thumbnail. Used as the grid download source; null when no
        /// thumb is available (falls back to <see cref="OriginalKey"/>).
        /// </summary>
        public string ThumbKey { get; }

        /// <summary>The key the grid tile downloads — the thumb when present, else the original.</summary>
        public string DisplayKey => ThumbKey ?? OriginalKey;

        /// <summary>True when a real thumb exists.</summary>
        public bool HasThumb => ThumbKey != null;

        /// <summary>Order the row was returned in.</summary>
        public int Index { get; }

        private ImageSource _image;
        /// <summary>Decoded thumbnail — drives the tile. Null until loaded or if the fetch failed.</summary>
        public ImageSource Image
        {
            get => _image;
            set
            {
                // Set returns false when the value is unchanged, so no dependent notifications
                // fire.
                if (!Set(ref _image, value)) return;
                // Written through the field so that one set of notifications covers all three
                // flags. Setting Image to null does not restore the unavailable state.
                if (value != null) _isUnavailable = false;
                OnPropertyChanged(nameof(HasImage));
                OnPropertyChanged(nameof(IsUnavailable));
                OnPropertyChanged(nameof(IsPending));
            }
        }

        /// <summary>True once a thumbnail decoded.</summary>
        public bool HasImage => _image != null;

        private bool _isUnavailable;
        /// <summary>True after a failed thumb fetch.</summary>
        public bool IsUnavailable
        {
            get => _isUnavailable;
            set
            {
                if (!Set(ref _isUnavailable, value)) return;
                OnPropertyChanged(nameof(IsPending));
            }
        }

        /// <summary>The tile is still loading.</summary>
        public bool IsPending => _image == null && !_isUnavailable;
    }
}
