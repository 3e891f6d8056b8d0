using SynthesisCockpit.Helpers;
using System.Windows.Media;

namespace SynthesisCockpit.ViewModels.Discussion
{
    /// <summary>
    /// Avatar d'un membre — initiales + couleur dérivée d'une clé (par défaut le nom),
    /// et photo facultative via <see cref="Image"/>.
    /// </summary>
    public sealed class AvatarViewModel : Lordador.UI.Helpers.ViewModelBase
    {
        private ImageSource? _image;

        public AvatarViewModel(string initials, string displayName, string colourKey)
        {
            Initials = string.IsNullOrEmpty(initials) ? "?" : initials;
            DisplayName = string.IsNullOrEmpty(displayName) ? Initials : displayName;
            Brush = SynthesisCockpit.Helpers.MemberColorPalette.BrushForKey(
                string.IsNullOrEmpty(colourKey) ? DisplayName : colourKey);
        }

        public string Initials { get; }
        public string DisplayName { get; }

        /// <summary>Brosse déterministe stable du membre (voir <see cref="MemberColorPalette"/>).</summary>
        public Brush Brush { get; }

        /// <summary>
        /// Photo de profil. Null = aucune
        /// photo → fallback <see cref="Brush"/> + <see cref="Initials"/>.
        /// </summary>
        public ImageSource? Image
        {
            get => _image;
            set
            {
                // HasImage is raised only when the image actually changed, as reported by Set.
                if (Set(ref _image, value))
                    OnPropertyChanged(nameof(HasImage));
            }
        }

        public bool HasImage => _image != null;
    }
}
