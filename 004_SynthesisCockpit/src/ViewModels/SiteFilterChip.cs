namespace SynthesisCockpit.ViewModels
{
    /// <summary>Chip de filtre de la section « Site quality » — Tous / par statut
    /// / Non contrôlés. Code : null (« Tous »), un StatusCode, ou NotChecked.
    /// Count = nombre de lots du filtre.</summary>
    public sealed class SiteFilterChip
    {
        public SiteFilterChip(string code, string label, int count, bool isActive)
        {
            Code = code;
            Label = label;
            Count = count;
            IsActive = isActive;
        }

        /// <summary>
        /// Null means the "All" chip; otherwise a status code or the not-checked code.
        /// </summary>
        public string Code { get; }
        public string Label { get; }
        public int Count { get; }
        public bool IsActive { get; }
    }
}
