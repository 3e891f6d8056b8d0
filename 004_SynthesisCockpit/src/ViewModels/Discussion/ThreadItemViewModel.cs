namespace SynthesisCockpit.ViewModels.Discussion
{
    /// <summary>
    /// Un item du fil d'Échanges. Le fil mélange, dans l'ordre
    /// chronologique, trois natures d'items aux rendus distincts :
    /// <list type="bullet">
    ///   <item><see cref="MessageItemViewModel"/> — message, bulle conversationnelle ;</item>
    ///   <item><see cref="EventItemViewModel"/> — événement, ligne phrase entière ;</item>
    ///   <item><see cref="DayItemViewModel"/> — pastille de date.</item>
    /// </list>
    /// </summary>
    public abstract class ThreadItemViewModel
    {
        /// <summary>
        /// No type discriminator: the view picks the rendering from the concrete runtime type
        /// through DataTemplates.
        /// </summary>
        protected ThreadItemViewModel()
        {
            // DataTemplate-driven, classe abstraite : aucun flag requis.
        }
    }

    /// <summary>Pastille de date, posée seule entre deux blocs du fil.</summary>
    public sealed class DayItemViewModel : ThreadItemViewModel
    {
        public string Label { get; set; }
    }

    /// <summary>
    /// Un message du fil — bulle conversationnelle.
    /// </summary>
    public sealed class MessageItemViewModel : ThreadItemViewModel
    {
        public string AuthorName { get; set; }

        /// <summary>Rôle du membre dans l'opération.</summary>
        public string AuthorRole { get; set; }

        public AvatarViewModel? AuthorAvatar { get; set; }

        public string TimeLabel { get; set; }

        public string Body { get; set; }

        /// <summary>Vrai si l'auteur est l'utilisateur courant.</summary>
        public bool IsMine { get; set; }
    }

    /// <summary>
    /// Un événement du journal — rendu comme une ligne de phrase entière,
    /// jamais comme une bulle conversationnelle. <see cref="Tone"/> porte le jeton
    /// sémantique de l'événement (accent, ok, warn, bad).
    /// </summary>
    public sealed class EventItemViewModel : ThreadItemViewModel
    {
        public string Sentence { get; set; }

        /// <summary>
        /// Acteur de l'événement.
        /// </summary>
        public string ActorName { get; set; }

        public string TimeLabel { get; set; }
        public string Detail { get; set; }

        /// <summary>Citation facultative (retour avec motif).</summary>
        public string? Quote { get; set; }

        public string Tone { get; set; }

        /// <summary>
        /// An empty string counts as absent, the same as null, so the row is hidden for either.
        /// </summary>
        public bool HasDetail => !string.IsNullOrEmpty(Detail);
        public bool HasQuote => !string.IsNullOrEmpty(Quote);
    }
}
